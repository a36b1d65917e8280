using HidSharp;
using Microsoft.Win32;
using Prism.Events;
using System;
using NordaRen.Events;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
  /// <summary>
  /// 通信协议抽象类
  /// </summary>
  public abstract class GALMEZO5791 : IDisposable
  {
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="eventAggregator"></param>
    public GALMEZO5791(IEventAggregator eventAggregator)
    {
      this.eventAggregator = eventAggregator;
    }
    //检验线程锁
    private static readonly object _lock = new object();
    /// <summary>
    /// 事件聚合器
    /// </summary>
    protected IEventAggregator eventAggregator;
    /// <summary>
    /// 芯片状态机
    /// </summary>
    protected GALMEZO5791Context _GALMEZO5791Context;

    /// <summary>
    /// 读取返回值
    /// </summary>
    protected byte[] GALMEZO5791_Command = new byte[25];
    /// <summary>
    /// 接受数据缓存
    /// </summary>
    protected byte[] ReceiveBuf = new byte[64];
    /// <summary>
    /// 烧写CMD指令缓存
    /// </summary>
    protected byte[] IAP_Command = new byte[64];

    /// <summary>
    /// GALMEZO5701接受数据缓存
    /// </summary>
    protected byte[] GALMEZO5701_ReceiveBuf = new byte[64];
    /// <summary>
    /// GALMEZO5701打包指令发送返回数据缓存
    /// </summary>
    protected byte[] GALMEZO5701_CmdReceiveBuf = new byte[64];

    /// <summary>
    /// GALMEZO5701推送数据回调函数
    /// </summary>
    public Action<byte[]> GALMEZO5701_OnDataReceived;

    /// <summary>
    /// 启动等待时间
    /// </summary>
    protected byte DelayMsTime { get; } = 5;
    /// <summary>
    /// 读取等待时间
    /// </summary>
    protected byte UARTDelayMsTime { get; } = 25;

    /// <summary>
    /// 启动连续发送次数
    /// </summary>
    protected byte WorkRetryTime { get; } = 10;
    /// <summary>
    /// 启动超时次数
    /// </summary>
    protected byte WorkTimeOutTime { get; } = 20;
    /// <summary>
    /// 烧写连续发送次数
    /// </summary>
    protected byte IAPRetryTime { get; } = 10;
    /// <summary>
    /// 烧写超时次数
    /// </summary>
    protected byte IAPTimeOutTime { get; } = 200;

    /// <summary>
    /// SL_UART/USB发送数据长度
    /// </summary>
    protected byte SendLength { get; } = 56;

    /// <summary>
    /// Vendor ID
    /// </summary>
    public readonly static ushort USB_VID = 0x0483;
    /// <summary>
    /// Product ID
    /// </summary>
    public readonly static ushort USB_PID = 0x5791;
    /// <summary>
    /// USB设备正常类型
    /// </summary>
    public readonly static ushort UsagePage = 0x008c;

    /// <summary>
    /// 是否工作标识
    /// </summary>
    private bool _isDeviceWork;

    private double _IAP_Progress;

    /// <summary>
    /// Every assignment publishes an event, repeated values included, so each acknowledged IAP
    /// frame raises one. Values run 0 to 50 while writing and 50 to 100 while reading back.
    /// </summary>
    protected double IAP_Progress
    {
      get { return _IAP_Progress ; }
      set { 
        _IAP_Progress = value;
        eventAggregator.GetEvent<TransProgressDataEvent>().Publish(new ProgressDataEventArgs() { Data = _IAP_Progress, Source = "GALMEZO5791USBMode" });
      }
    }
    /// <summary>
    /// 串口
    /// </summary>
    protected System.IO.Ports.SerialPort _SerialPort;
    /// <summary>
    /// USB接口
    /// </summary>
    public UsbHidDevice _USB_Hid;

    /// <summary>
    /// 芯片设备检消失
    /// </summary>
    public event DeviceCrushHandle OnDeviceCrush;
    

    /// <summary>
    /// 给某个电压数值
    /// </summary>
    /// <param name="vddIndex"></param>
    /// <param name="powerIndex"></param>
    public abstract void ConnectVDD(VDD_Index vddIndex, Power_Index powerIndex);
    /// <summary>
    /// 连接VSPI电压
    /// </summary>
    /// <param name="vddIndex"></param>
    public abstract void ConnectVSPI(VDD_Index vddIndex);

    public abstract void DisconnectVDD(VDD_Index vddIndex);

    /// <summary>
    /// 通讯协议转换
    /// </summary>
    /// <param name="commMethod"></param>
    /// <returns></returns>
    public abstract void ChangeProtocol(GALMEZO5791CommMethod commMethod);

    /// <summary>
    /// 写寄存器数值
    /// </summary>
    /// <param name="registerAddress">寄存器地址</param>
    /// <param name="data">寄存器数值</param>
    /// <returns></returns>
    public abstract bool WriteRegister(byte registerAddress,ushort data);
    
    /// <summary>
    /// 读寄存器数值
    /// </summary>
    /// <param name="registerAddress"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public abstract bool ReadRegister(byte registerAddress,ref ushort data);

    /// <summary>
    /// 读取磁场数值
    /// </summary>
    /// <param name="xMag"></param>
    /// <param name="yMag"></param>
    /// <returns></returns>
    public abstract bool GetMagneticField(ref ushort xMag, ref ushort yMag);

    /// <summary>
    /// 读取版本号
    /// </summary>
    /// <param name="version1"></param>
    /// <param name="version2"></param>
    /// <returns></returns>
    public abstract bool GetFirmwareVersion(ref ushort version1,ref ushort version2);
    /// <summary>
    /// 参数保存
    /// </summary>
    /// <param name="registerStruct"></param>
    /// <returns></returns>
    public abstract bool RegisterParaSave(RegisterStruct registerStruct);

    /// <summary>
    /// 开始校准
    /// </summary>
    /// <returns></returns>
    public abstract bool CalibrateStart();
    /// <summary>
    /// 关闭校准
    /// </summary>
    /// <returns></returns>
    public abstract bool CalibrateStop();
    /// <summary>
    /// 使能输出
    /// </summary>
    /// <returns></returns>
    public abstract bool OutputEnable();
    /// <summary>
    ///  关闭输出
    /// </summary>
    /// <returns></returns>
    public abstract bool OutputDisable();
    /// <summary>
    /// 停止零点校准
    /// </summary>
    /// <returns></returns>
    public abstract bool OffsetAlignStop();
    /// <summary>
    /// 断开连接
    /// </summary>
    public abstract void DisConnected();
    /// <summary>
    /// SCB进入IAP
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status SCB_Enter_IAP();
    /// <summary>
    /// SCB退出IAP
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status SCB_Quit_IAP();
    /// <summary>
    /// SCB烧写初始化
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status SCB_IAP_Start();
    /// <summary>
    /// SCB写烧写数据
    /// </summary>
    /// <param name="writeData"></param>
    /// <returns></returns>
    public abstract IAP_Status SCB_IAP_Write(byte[] writeData);
    /// <summary>
    /// SCB烧写校验
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status SCB_IAP_End();
    /// <summary>
    /// SCB读Flash校验指令
    /// </summary>
    /// <param name="checkData"></param>
    /// <returns></returns>
    public abstract IAP_Status SCB_IAP_Check(byte[] checkData);
    /// <summary>
    ///  GALMEZO5791进入IAP
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status GALMEZO5791_Enter_IAP();
    /// <summary>
    /// GALMEZO5791退出IAP
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status GALMEZO5791_Quit_IAP();
    /// <summary>
    /// GALMEZO5791串口烧写初始化
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status GALMEZO5791_IAP_Start();
    /// <summary>
    /// GALMEZO5791串口写烧写数据
    /// </summary>
    /// <param name="writeData"></param>
    /// <returns></returns>
    public abstract IAP_Status GALMEZO5791_IAP_Write(byte[] writeData);
    /// <summary>
    /// GALMEZO5791串口烧写校验
    /// </summary>
    /// <returns></returns>
    public abstract IAP_Status GALMEZO5791_IAP_End();

    /// <summary>
    /// 释放相关资源
    /// </summary>
    public void Dispose()
    {
      // Nulling _USB_Hid means a later USBOpen builds and subscribes a fresh device instead of
      // reusing the disposed one.
      eventAggregator = null;
      _SerialPort?.Dispose();
      _USB_Hid?.Dispose();
      _SerialPort = null;
      _USB_Hid = null;
    }

    /// <summary>
    /// USB每个通道返回数据处理 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void USB_DataReceived(object sender, UsbDataReceivedEventArgs e)
    {
      
        // This routes each report by its first byte. 0xab raises an int event from byte 3. 0xad is
        // pushed 5701 data. 0xaa with byte 1 at 0x80 or above is a 5701 command reply. Everything
        // else goes to ReceiveBuf. The subclass commands busy-poll these fields, so they must not
        // run two commands at once.
        if(e.Data[0] == 0xab)
        {
          // The (sbyte) cast makes byte values 0x80 to 0xFF negative; for example 0xFF publishes
          // -1.
          eventAggregator.GetEvent<TransIntDataEvent>().Publish(new IntDataEventArgs { Data = (sbyte)e.Data[3], Source = "GALMEZO5791USBMode" });
        }
        else if(e.Data[0] == 0xad)
        {
          // The buffer reference is replaced, not copied into. Callbacks run on whichever thread
          // raises DataReceived.
          GALMEZO5701_ReceiveBuf = e.Data;
          GALMEZO5701_OnDataReceived?.Invoke(e.Data);
        }
        else if(e.Data[0] == 0xaa && e.Data.Length >= 2 && e.Data[1] >= 0x80)
        {
          // Only 0xaa replies whose second byte is 0x80 or above reach this buffer, so a 5701
          // command code below 0x80 would never be seen by its poll loop.
          GALMEZO5701_CmdReceiveBuf = e.Data;
        }
        else
        {
          // After this the buffer is whatever array the device sent. CheckCRC reads bytes 62 and
          // 63, so that path needs a 64-byte report.
          ReceiveBuf = e.Data;
        }
    }
    #region GALMEZO5701 USB虚拟串口方法
    /// <summary>
    /// GALMEZO5701使能（打开I2C，进入持续主机供电模式）
    /// </summary>
    /// <param name="i2cAddrConfig">0x00=0x50, 0x01=0x51, 0x02=0x52, 0x03=0x53</param>
    /// <returns></returns>
    public virtual bool GALMEZO5701_Enable(byte i2cAddrConfig) { return false; }
    /// <summary>
    /// GALMEZO5701不使能（关闭I2C，进入超低功耗睡眠模式）
    /// </summary>
    public virtual bool GALMEZO5701_Disable() { return false; }
    /// <summary>
    /// 写KTH5701寄存器（自动发送check=3）
    /// </summary>
    /// <param name="regAddr">寄存器地址 0x03-0x0B</param>
    /// <param name="data">16位数据</param>
    public virtual bool GALMEZO5701_WriteReg(byte regAddr, ushort data) { return false; }
    /// <summary>
    /// 读KTH5701寄存器（直接读芯片内部，不经过软件缓存）
    /// </summary>
    /// <param name="regAddr">寄存器地址</param>
    /// <param name="data">返回读取的数据</param>
    public virtual bool GALMEZO5701_ReadReg(byte regAddr, ref ushort data) { return false; }
    /// <summary>
    /// 读KTH5701芯片型号ID（应返回0x5001）
    /// </summary>
    public virtual bool GALMEZO5701_ReadChipId(ref ushort chipId) { return false; }
    /// <summary>
    /// 软件复位KTH5701（不丢失寄存器配置，不断开I2C）
    /// </summary>
    public virtual bool GALMEZO5701_SoftReset() { return false; }
    /// <summary>
    /// 持续模式输出（设置通道选择+间隔时间）
    /// </summary>
    /// <param name="selMask">通道选择：0x00=前置1，0x02=后置1，0x40=前置2，0x42=后置2，0x80=全部</param>
    /// <param name="intervalMs">定时间隔（单位ms）</param>
    public virtual bool GALMEZO5701_Continuous(byte selMask, ushort intervalMs) { return false; }
    /// <summary>
    /// 单次触发模式输出（立即触发转换，缓存数据待读取）
    /// </summary>
    /// <param name="selMask">通道选择</param>
    /// <param name="data">返回6字节数据（X11:X10:Y11:Y10:X9:X8:Y9:Y8:X7:X6:Y7:Y6:X5:X4:Y5:Y4:X3:X2:Y3:Y2:X1:X0:Y1:Y0）</param>
    public virtual bool GALMEZO5701_Single(byte selMask, ref byte[] data) { return false; }
    /// <summary>
    /// 触发转换（功耗24uA，触发IC完成一次转换）
    /// </summary>
    /// <param name="selMask">通道选择</param>
    public virtual bool GALMEZO5701_Wakeup(byte selMask) { return false; }
    /// <summary>
    /// 强制IC回到空闲状态（强制备用指令，不复位寄存器）
    /// </summary>
    public virtual bool GALMEZO5701_Idle() { return false; }
    /// <summary>
    /// 读取一帧数据（主机读取IC准备好的帧数据）
    /// </summary>
    /// <param name="selMask">通道选择：0x00=前置1，0x02=后置1，0x40=前置2，0x42=后置2，0x80=全部</param>
    /// <param name="data">返回帧数据（6字节，按选中通道排列，大于6字节再次读取不会产生新数据）</param>
    public virtual bool GALMEZO5701_ReadFrame(byte selMask, ref byte[] data) { return false; }
    #endregion
    /// <summary>
    /// 打开串口
    /// </summary>
    protected bool SerialPortOpen()
    {
      // An already open port counts as success. An exception from Open is turned into false.
      if (!_SerialPort.IsOpen)
      {
        try
        {
          _SerialPort.Open();
        }
        catch
        {
          return false;
        }
      }
      return true;
    }
    /// <summary>
    /// USB打开
    /// </summary>
    protected bool USBOpen()
    {
      // The device is created and the handler is attached only once, so repeated calls do not
      // attach DataReceived twice.
      if (_USB_Hid == null)
      {
        _USB_Hid = new UsbHidDevice(USB_VID, USB_PID);
        _USB_Hid.DataReceived += USB_DataReceived;
      }
      // If the device is already connected, reading is not restarted.
      if (!_USB_Hid.IsConnected)
      {
        try
        {
          if (_USB_Hid.Connect(5000, 3000))
          {
            _USB_Hid.StartReading();
            return true;
          }
          else
          {
            return false;
          }
        }
        catch
        {
          return false;
        }
      }
      return true;
    }
    /// <summary>
    /// 填充发送缓存
    /// </summary>
    /// <param name="Command"></param>
    /// <param name="byte2"></param>
    /// <param name="byte3"></param>
    /// <param name="byte4"></param>
    protected void FillSendBuf(byte Command, byte byte2, byte byte3, byte byte4)
    {
      // Frame layout is command, three argument bytes, then the big-endian sum of bytes 0 to 3.
      // For example 0x10,0x01,0x02,0x03 sums to 0x0016, giving bytes 4,5 = 0x00,0x16. Bytes 6 to
      // 24 are left as they were, so callers clear first.
      ushort crcCal = 0;
      GALMEZO5791_Command[0] = Command;
      GALMEZO5791_Command[1] = byte2;
      GALMEZO5791_Command[2] = byte3;
      GALMEZO5791_Command[3] = byte4;
      crcCal = CalculateCRC(GALMEZO5791_Command);
      GALMEZO5791_Command[4] = (byte)((crcCal >> 8) & 0xff);
      GALMEZO5791_Command[5] = (byte)((crcCal) & 0xff);
    }
    /// <summary>
    /// 填充发送缓存
    /// </summary>
    /// <param name="Command"></param>
    /// <param name="registerStruct"></param>
    protected void FillSendBuf23(byte Command, RegisterStruct registerStruct)
    {
      // Eleven 16-bit registers go big-endian into bytes 1 to 22, followed by the sum of bytes 0
      // to 22 in bytes 23 and 24. This uses all 25 bytes of the buffer.
      ushort crcCal = 0;
      GALMEZO5791_Command[0] = Command;
      GALMEZO5791_Command[1] = (byte)((registerStruct.reg_config >> 8) & 0xff);
      GALMEZO5791_Command[2] = (byte)(registerStruct.reg_config & 0xff);
      GALMEZO5791_Command[3] = (byte)((registerStruct.reg_config2 >> 8) & 0xff);
      GALMEZO5791_Command[4] = (byte)(registerStruct.reg_config2 & 0xff);
      GALMEZO5791_Command[5] = (byte)((registerStruct.reg_config3 >> 8) & 0xff);
      GALMEZO5791_Command[6] = (byte)(registerStruct.reg_config3 & 0xff);
      GALMEZO5791_Command[7] = (byte)((registerStruct.reg_config4 >> 8) & 0xff);
      GALMEZO5791_Command[8] = (byte)(registerStruct.reg_config4 & 0xff);
      GALMEZO5791_Command[9] = (byte)((registerStruct.reg_cal_status >> 8) & 0xff);
      GALMEZO5791_Command[10] = (byte)(registerStruct.reg_cal_status & 0xff);
      GALMEZO5791_Command[11] = (byte)((registerStruct.reg_FirstGain >> 8) & 0xff);
      GALMEZO5791_Command[12] = (byte)(registerStruct.reg_FirstGain & 0xff);
      GALMEZO5791_Command[13] = (byte)((registerStruct.reg_FirstXOffset >> 8) & 0xff);
      GALMEZO5791_Command[14] = (byte)(registerStruct.reg_FirstXOffset & 0xff);
      GALMEZO5791_Command[15] = (byte)((registerStruct.reg_FirstYOffset >> 8) & 0xff);
      GALMEZO5791_Command[16] = (byte)(registerStruct.reg_FirstYOffset & 0xff);
      GALMEZO5791_Command[17] = (byte)((registerStruct.reg_SecondGain >> 8) & 0xff);
      GALMEZO5791_Command[18] = (byte)(registerStruct.reg_SecondGain & 0xff);
      GALMEZO5791_Command[19] = (byte)((registerStruct.reg_SecondXOffset >> 8) & 0xff);
      GALMEZO5791_Command[20] = (byte)(registerStruct.reg_SecondXOffset & 0xff);
      GALMEZO5791_Command[21] = (byte)((registerStruct.reg_SecondYOffset >> 8) & 0xff);
      GALMEZO5791_Command[22] = (byte)(registerStruct.reg_SecondYOffset & 0xff);
      crcCal = CalculateCRC23(GALMEZO5791_Command);
      GALMEZO5791_Command[23] = (byte)((crcCal >> 8) & 0xff);
      GALMEZO5791_Command[24] = (byte)((crcCal) & 0xff);
    }
    /// <summary>
    /// 填充发送缓存
    /// </summary>
    /// <param name="Command"></param>
    /// <param name="byte2"></param>
    /// <param name="byte3"></param>
    protected void FillIAPSendBuf(byte Command, byte byte2, byte byte3)
    {
      // Only bytes 0 to 5 are summed, and the sum is placed at fixed offsets 62 and 63 of the
      // 64-byte frame. Bytes 3 to 5 are whatever the caller left there.
      ushort crcCal = 0;
      IAP_Command[0] = Command;
      IAP_Command[1] = byte2;
      IAP_Command[2] = byte3;
      crcCal = CheckCRCSum(IAP_Command, 6);
      IAP_Command[62] = (byte)((crcCal >> 8) & 0xff);
      IAP_Command[63] = (byte)((crcCal) & 0xff);
    }
    /// <summary>
    /// 清空发送缓存
    /// </summary>
    protected void ClearSendBuf()
    {
      Array.Clear(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
    }
    /// <summary>
    /// 清空烧写发送缓存
    /// </summary>
    protected void ClearIAPSendBuf()
    {
      Array.Clear(IAP_Command, 0, IAP_Command.Length);
    }
    /// <summary>
    /// 清空接受缓存
    /// </summary>
    protected void ClearReceiveBuf()
    {
      Array.Clear(ReceiveBuf, 0, ReceiveBuf.Length);
    }
    /// <summary>
    /// 清空KTH5701打包指令返回数据行缓存
    /// </summary>
    protected void ClearGALMEZO5701CmdReceiveBuf()
    {
      Array.Clear(GALMEZO5701_CmdReceiveBuf, 0, GALMEZO5701_CmdReceiveBuf.Length);
    }
    #region 校验相关
    /// <summary>
    /// CRC校验
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    protected ushort CalculateCRC(byte[] bytes)
    {
      // This is a plain 16-bit additive sum, not a polynomial CRC. Four bytes total at most 1020,
      // so it never wraps.
      ushort crcValue = 0;
      for (int i = 0; i < 4; i++)
      {
        crcValue += bytes[i];
      }
      return crcValue;
    }
    /// <summary>
    /// CRC5校验
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    protected ushort CalculateCRC5(byte[] bytes)
    {
      // Sum of bytes 0 to 4, used by the 5701 replies that carry a two-byte value before the sum.
      ushort crcValue = 0;
      for (int i = 0; i < 5; i++)
      {
        crcValue += bytes[i];
      }
      return crcValue;
    }
    /// <summary>
    /// CRC23校验
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    protected ushort CalculateCRC23(byte[] bytes)
    {
      // Sum of bytes 0 to 22, at most 5865, so it never wraps.
      ushort crcValue = 0;
      for (int i = 0; i < 23; i++)
      {
        crcValue += bytes[i];
      }
      return crcValue;
    }
    /// <summary>
    /// 磁场强度的CRC6
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    protected ushort CalculateMagDataCRC(byte[] bytes)
    {
      // Sum of bytes 0 to 5, used for replies with two 16-bit values in bytes 2 to 5.
      ushort crcValue = 0;
      for (int i = 0; i < 6; i++)
      {
        crcValue += bytes[i];
      }
      return crcValue;
    }
    /// <summary>
    /// CRC求和校验
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    protected ushort CheckCRCSum(byte[] bytes, int length)
    {
      // length must not exceed bytes.Length. Even 64 bytes of 0xFF total 16320, so the ushort
      // never wraps here.
      ushort crcValue = 0;
      for (int i = 0; i < length; i++)
      {
        crcValue += bytes[i];
      }
      return crcValue;
    }
    /// <summary>
    /// CRC校验
    /// </summary>
    /// <param name="cmdBytes"></param>
    /// <param name="rxBytes"></param>
    /// <param name="checkLength"></param>
    /// <param name="calculateCrc"></param>
    /// <returns></returns>
    protected bool CheckCRC(byte[] cmdBytes, byte[] rxBytes, int checkLength, CRC calculateCrc)
    {
      // A reply passes only if its first byte echoes the command and bytes 62 and 63 hold the
      // big-endian sum of its first checkLength bytes. A reply shorter than 64 bytes throws, and
      // callers turn that into TRANS_ERROR.
      if (cmdBytes[0] == rxBytes[0])
      {
        ushort crcSum = calculateCrc(rxBytes, checkLength);
        ushort receivedCrc = (ushort)(rxBytes[62] << 8 | rxBytes[63] & 0xFF);
        if (crcSum == receivedCrc)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      else
      {
        return false;
      }
    }
    /// <summary>
    /// CRC校验
    /// </summary>
    /// <param name="cmdBytes"></param>
    /// <param name="rxBytes"></param>
    /// <param name="checkLength"></param>
    /// <param name="rxlength"></param>
    /// <param name="calculateCrc"></param>
    /// <returns></returns>
    protected bool CheckCRC(byte[] cmdBytes, byte[] rxBytes, int checkLength,int rxlength, CRC calculateCrc)
    {
      if (cmdBytes[0] == rxBytes[0])
      {
        ushort crcSum = calculateCrc(rxBytes, checkLength);
        ushort receivedCrc = (ushort)(rxBytes[62] << 8 | rxBytes[63] & 0xFF);
        if (crcSum == receivedCrc)
        {
          return true;

        }
        else
        {
          return false;
        }
      }
      else
      {
        return false;
      }
    }
    /// <summary>
    /// 自定义CRC函数
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public delegate ushort CRC(byte[] cmd, int length);

    /// <summary>
    /// 计算和校验
    /// </summary>
    /// <param name="data"></param>
    protected void calSum(ref byte[] data)
    {
      // This sums all but the last two bytes and overwrites those two with the big-endian sum. For
      // example {0x20,0,0x01,0,0,0} sums to 0x0021, so bytes 4,5 become 0x00,0x21. Because the sum
      // is overwritten, a reused frame can be re-summed after edits.
      UInt16 cksum = 0;
      for (int i = 0; i < data.Length - 2; i++)
      {
        cksum += data[i];
      }
      data[data.Length - 2] = (byte)((cksum & 0xFF00) >> 8);
      data[data.Length - 1] = (byte)(cksum & 0x00FF);
    }
    /// <summary>
    /// 校验和
    /// </summary>
    /// <param name="data"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    protected bool checkSum(byte[] data, int length)
    {
      // length includes the two checksum bytes. The sum covers data[0] up to data[length-3]. A
      // length below 2 throws.
      UInt16 cksum = 0;
      UInt16 cksumSrc = (UInt16)((data[length - 2] << 8) + data[length - 1]);
      for (int i = 0; i < length - 2; i++)
      {
        cksum += data[i];
      }
      if (cksum == cksumSrc)
      {
        return true;
      }
      else
      {
        return false;
      }
    }
    #endregion
    /// <summary>
    /// 设置上下文
    /// </summary>
    /// <param name="context"></param>
    public void SetContext(GALMEZO5791Context context)
    {
      // The context gives itself to the transport through this back-reference when it switches
      // modes.
      _GALMEZO5791Context = context;
    }
  }
}
