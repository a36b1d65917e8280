/*
 * Holds one shared context that passes each call on to whichever GALMEZO5791 communication mode is
 * plugged in, so callers keep the same object while the transport underneath changes. GetInstance
 * creates the shared instance lazily under a lock. ChangeCommunicationMode stores the mode and
 * gives it this context through SetContext. Every forwarding member dereferences the stored mode,
 * so ChangeCommunicationMode must run before any of them, or they throw NullReferenceException.
 * The KTH5701 members reach base-class virtuals that return false unless the mode overrides them.
 * The data callback is attached to the current mode object only, so callbacks registered before a
 * mode change stay on the old object.
 */
using System;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
  /// <summary>
  /// 状态模式实现通信方式的转换
  /// </summary>
  public class GALMEZO5791Context
  {
    /// <summary>
    /// Shared instance handed out by GetInstance; it stays null until the first call.
    /// </summary>
    private static GALMEZO5791Context _GALMEZO5791Context;
    //检验线程锁
    private static readonly object _lock = new object();
    /// <summary>
    /// The current communication mode that every forwarding member calls into; it is public and is
    /// also written by ChangeCommunicationMode.
    /// </summary>
    public GALMEZO5791 _GALMEZO5791;
    /// <summary>
    /// The constructor is public, so other instances can be made; only GetInstance returns the
    /// shared one.
    /// </summary>
    public  GALMEZO5791Context() { }
    public static GALMEZO5791Context GetInstance()
    {
      // Once the instance exists, later calls return here without taking the lock.
      if(_GALMEZO5791Context == null)
      {
        lock (_lock)
        {
          // Checked again inside the lock because another thread may have created the instance
          // while this one waited.
          if (_GALMEZO5791Context == null)
          {
            _GALMEZO5791Context = new GALMEZO5791Context();
          }
        }
      }
      return _GALMEZO5791Context;
    }
    /// <summary>
    /// 芯片上电
    /// </summary>
    public void ConnectVDD(VDD_Index vddIndex, Power_Index powerIndex)
    {
      _GALMEZO5791.ConnectVDD(vddIndex, powerIndex);
    }
    public void ConnectVSPI(VDD_Index vddIndex)
    {
      _GALMEZO5791.ConnectVSPI(vddIndex);
    }
    public void DisconnectVDD(VDD_Index vddIndex)
    {
      _GALMEZO5791.DisconnectVDD(vddIndex);
    }
    /// <summary>
    /// 通讯协议转换
    /// </summary>
    /// <param name="commMethod"></param>
    public void ChangeProtocol(GALMEZO5791CommMethod commMethod)
    {
      // This only forwards to the current mode; replacing the mode object itself is done by
      // ChangeCommunicationMode.
      _GALMEZO5791.ChangeProtocol(commMethod);
    }
    /// <summary>
    /// 写寄存器数值
    /// </summary>
    /// <param name="registerAddress"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public bool WriteRegister(byte registerAddress,ushort data)
    {
      return _GALMEZO5791.WriteRegister(registerAddress,data);
    }
    /// <summary>
    /// 读寄存器数值
    /// </summary>
    /// <param name="registerAddress"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public bool ReadRegister(byte registerAddress, ref ushort data)
    {
      return _GALMEZO5791.ReadRegister(registerAddress, ref data);
    }
    /// <summary>
    /// 读取磁场数值
    /// </summary>
    /// <param name="xMag"></param>
    /// <param name="yMag"></param>
    /// <returns></returns>
    public bool GetMagneticField(ref ushort xMag,ref ushort yMag)
    {
      return _GALMEZO5791.GetMagneticField(ref xMag, ref yMag);
    }
    /// <summary>
    /// 获取固件版本号
    /// </summary>
    /// <param name="version1"></param>
    /// <param name="version2"></param>
    /// <returns></returns>
    public bool GetFirmwareVersion(ref ushort version1,ref ushort version2)
    {
      return _GALMEZO5791.GetFirmwareVersion(ref version1,ref version2);
    }
    /// <summary>
    /// 寄存器数值保存
    /// </summary>
    /// <param name="registerStruct"></param>
    /// <returns></returns>
    public bool RegisterParaSave(RegisterStruct registerStruct)
    {
      return _GALMEZO5791.RegisterParaSave(registerStruct);
    }
    /// <summary>
    /// 芯片校准开始
    /// </summary>
    /// <returns></returns>
    public bool CalibrateStart()
    {
      return _GALMEZO5791.CalibrateStart();
    }
    /// <summary>
    /// 芯片校准结束
    /// </summary>
    /// <returns></returns>
    public bool CalibrateStop()
    {
      return _GALMEZO5791.CalibrateStop();
    }
    /// <summary>
    /// 芯片输出开始
    /// </summary>
    /// <returns></returns>
    public bool OutputEnable()
    {
      return _GALMEZO5791.OutputEnable();
    }
    /// <summary>
    /// 芯片输出结束
    /// </summary>
    /// <returns></returns>
    public bool OutputDisable()
    {
      return _GALMEZO5791.OutputDisable();
    }

    public bool OffsetAlignStop()
    {
      return _GALMEZO5791.OffsetAlignStop();
    }
    /// <summary>
    /// 断开连接
    /// </summary>
    public void DisConnected()
    {
      // This only forwards the request; afterwards the context still points at the same mode, so
      // later calls still go to it.
      _GALMEZO5791.DisConnected();
    }
    /// <summary>
    /// GALMEZO5791进入烧写模式
    /// </summary>
    public IAP_Status GALMEZO5791_Enter_IAP()
    {
      // The IAP members return the mode's IAP_Status unchanged, without inspecting it.
      return _GALMEZO5791.GALMEZO5791_Enter_IAP();
    }
    public IAP_Status GALMEZO5791_Quit_IAP()
    {
      return _GALMEZO5791.GALMEZO5791_Quit_IAP();
    }
    public IAP_Status GALMEZO5791_IAP_Start()
    {
      return _GALMEZO5791.GALMEZO5791_IAP_Start();
    }
    public IAP_Status GALMEZO5791_IAP_Write(byte[] writeData)
    {
      return _GALMEZO5791.GALMEZO5791_IAP_Write(writeData);
    }
    public IAP_Status GALMEZO5791_IAP_End()
    {
      return _GALMEZO5791.GALMEZO5791_IAP_End();
    }
    /// <summary>
    /// SCB进入烧写模式
    /// </summary>
    /// <returns></returns>
    public IAP_Status SCB_Enter_IAP()
    {
      // The SCB variants call a set of mode methods separate from the GALMEZO5791 IAP ones; the
      // base class declares both sets abstract, so every concrete mode supplies both.
      return _GALMEZO5791.SCB_Enter_IAP();
    }
    public IAP_Status SCB_Quit_IAP()
    {
      return _GALMEZO5791.SCB_Quit_IAP();
    }
    public IAP_Status SCB_IAP_Start()
    {
      return _GALMEZO5791.SCB_IAP_Start();
    }
    public IAP_Status SCB_IAP_Write(byte[] writeData)
    {
      return _GALMEZO5791.SCB_IAP_Write(writeData);
    }
    public IAP_Status SCB_IAP_Check(byte[] checkData)
    {
      return _GALMEZO5791.SCB_IAP_Check(checkData);
    }
    public IAP_Status SCB_IAP_End()
    {
      return _GALMEZO5791.SCB_IAP_End();
    }

    #region GALMEZO5701 USB虚拟串口方法
    /// <summary>使能KTH5701</summary>
    public bool GALMEZO5701_Enable(byte i2cAddrConfig = 0)
      => _GALMEZO5791.GALMEZO5701_Enable(i2cAddrConfig);
    /// <summary>关闭KTH5701（不使能）</summary>
    public bool GALMEZO5701_Disable()
      => _GALMEZO5791.GALMEZO5701_Disable();
    /// <summary>写KTH5701寄存器</summary>
    public bool GALMEZO5701_WriteReg(byte regAddr, ushort data)
      => _GALMEZO5791.GALMEZO5701_WriteReg(regAddr, data);
    /// <summary>读KTH5701寄存器</summary>
    public bool GALMEZO5701_ReadReg(byte regAddr, ref ushort data)
      => _GALMEZO5791.GALMEZO5701_ReadReg(regAddr, ref data);
    /// <summary>读KTH5701芯片ID</summary>
    public bool GALMEZO5701_ReadChipId(ref ushort chipId)
      => _GALMEZO5791.GALMEZO5701_ReadChipId(ref chipId);
    /// <summary>软件复位KTH5701</summary>
    public bool GALMEZO5701_SoftReset()
      => _GALMEZO5791.GALMEZO5701_SoftReset();
    /// <summary>持续模式输出</summary>
    public bool GALMEZO5701_Continuous(byte selMask, ushort intervalMs)
      => _GALMEZO5791.GALMEZO5701_Continuous(selMask, intervalMs);
    /// <summary>单次触发模式输出</summary>
    public bool GALMEZO5701_Single(byte selMask, ref byte[] data)
      => _GALMEZO5791.GALMEZO5701_Single(selMask, ref data);
    /// <summary>触发转换</summary>
    public bool GALMEZO5701_Wakeup(byte selMask)
      => _GALMEZO5791.GALMEZO5701_Wakeup(selMask);
    /// <summary>强制IC回到空闲状态</summary>
    public bool GALMEZO5701_Idle()
      => _GALMEZO5791.GALMEZO5701_Idle();
    /// <summary>读取一帧数据</summary>
    public bool GALMEZO5701_ReadFrame(byte selMask, ref byte[] data)
      => _GALMEZO5791.GALMEZO5701_ReadFrame(selMask, ref data);
    /// <summary>注册KTH5701推送数据回调</summary>
    public void GALMEZO5701_RegisterDataCallback(Action<byte[]> callback)
      => _GALMEZO5791.GALMEZO5701_OnDataReceived += callback;
    /// <summary>取消KTH5701推送数据回调</summary>
    public void GALMEZO5701_UnregisterDataCallback(Action<byte[]> callback)
      => _GALMEZO5791.GALMEZO5701_OnDataReceived -= callback;
    #endregion
    /// <summary>
    /// 通信方式转换
    /// </summary>
    /// <param name="communicationMode"></param>
    public void ChangeCommunicationMode(GALMEZO5791 communicationMode)
    {
      // The previous mode object is neither disposed nor disconnected here, and KTH5701 callbacks
      // registered on it are not moved to the new mode.
      _GALMEZO5791 = communicationMode;
      // Gives the new mode a back-reference to this context in its _GALMEZO5791Context field.
      _GALMEZO5791.SetContext(this);
    }
  }
}
