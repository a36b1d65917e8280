using Prism.Events;
using System;
using System.IO.Ports;
using System.Threading;
using NordaRen.Events;
using NordaRen.Services;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    class GALMEZO5791UARTMode : GALMEZO5791
    {
        /// <summary>
        /// GALMEZO5791UARTMode构造函数
        /// </summary>
        public GALMEZO5791UARTMode(IEventAggregator eventAggregator) : base(eventAggregator)
        {
            _SerialPort = SerialPortService.GetSerialPortInstance();
            _SerialPort.DataReceived += SerialPort_DataReceived;                // 数据接收事件                
        }

        /// <summary>
        /// GALMEZO5791点亮芯片VDD
        /// </summary>
        public override void ConnectVDD(VDD_Index vDD_Index, Power_Index power_Index)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf(0x10, (byte)vDD_Index, (byte)power_Index, 0x00);

            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
            }
            catch { }
        }

        /// <summary>
        /// GALMEZO5791的VSPI接上到设备VDD
        /// </summary>
        public override void ConnectVSPI(VDD_Index vDD_Index)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf(0x11, (byte)vDD_Index, 0x00, 0x00);

            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
            }
            catch { }
        }

        /// <summary>
        /// GALMEZO5791的VSPI断开
        /// </summary>
        public override void DisconnectVDD(VDD_Index vDD_Index)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf(0x12, (byte)vDD_Index, 0x00, 0x00);
            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
            }
            catch { }
        }

        /// <summary>
        /// GALMEZO5791切换通讯协议
        /// </summary>
        public override void ChangeProtocol(GALMEZO5791CommMethod galmeZo5791CommMethod)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf(0x13, (byte)galmeZo5791CommMethod, 0x00, 0x00);
            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
            }
            catch { }
        }

        /// <summary>
        /// 写KTH5791寄存器
        /// </summary>
        /// <param name="registerAddress">寄存器地址</param>
        /// <param name="data">要写进寄存器的数据</param>
        public override bool WriteRegister(Byte registerAddress, UInt16 data)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x55, registerAddress, (byte)(data >> 8), (byte)data);
            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                                              // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                                         // 延时一段时间以便接收数据
                bool ret = (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x01
                            && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf));  // 判断接收到的数据是否满足规定的格式

                ClearReceiveBuf();          // 清除接收缓存
                return ret;                 // 返回是否满足格式
            }
            catch { }
            return false;
        }
        /// <summary>
        /// 读KTH5791寄存器
        /// </summary>
        /// <param name="registerAddress">寄存器地址</param>
        public override bool ReadRegister(Byte registerAddress, ref UInt16 data)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x56, registerAddress, 0x00, 0x00);
            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                               // 延时一段时间以便接收数据

                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8
                    && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                {
                    data = (UInt16)((ReceiveBuf[2] << 8) | ReceiveBuf[3]);
                    ret = true;
                }
                else
                {
                    ret = false;
                }

                ClearReceiveBuf();          // 清除接收缓存
                return ret;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// 获取KTH5791罗盘数据
        /// </summary>
        public override bool GetMagneticField(ref UInt16 xMag, ref UInt16 yMag)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x5E, 0x00, 0x00, 0x00);//数据发送类型

            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                  // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                             // 延时一段时间以便接收数据

                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x29 && ReceiveBuf[6] == CalculateMagDataCRC(ReceiveBuf) >> 8
                    && ReceiveBuf[7] == (byte)CalculateMagDataCRC(ReceiveBuf))
                {
                    xMag = (UInt16)((ReceiveBuf[2] << 8) | ReceiveBuf[3]);
                    yMag = (UInt16)((ReceiveBuf[4] << 8) | ReceiveBuf[5]);
                    ret = true;
                }
                else
                {
                    ret = false;
                }
                ClearReceiveBuf();          // 清除接收缓存
                return ret;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 获取固件应用版本和IAP版本
        /// </summary>
        public override bool GetFirmwareVersion(ref UInt16 version1, ref UInt16 version2)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x14, 0x00, 0x00, 0x00);//数据发送类型

            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                  // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                             // 延时一段时间以便接收数据

                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x14 && ReceiveBuf[6] == CalculateMagDataCRC(ReceiveBuf) >> 8
                    && ReceiveBuf[7] == (byte)CalculateMagDataCRC(ReceiveBuf))
                {
                    version1 = (UInt16)((ReceiveBuf[2] << 8) | ReceiveBuf[3]);
                    version2 = (UInt16)((ReceiveBuf[4] << 8) | ReceiveBuf[5]);
                    ret = true;
                }
                else
                {
                    ret = false;
                }
                ClearReceiveBuf();          // 清除接收缓存
                return ret;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 保存KTH5791配置参数
        /// </summary>
        public override bool RegisterParaSave(RegisterStruct registerStruct)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return false;
            }

            try
            {
                bool ret = false;
                ClearSendBuf();
                FillSendBuf23(0x15, registerStruct);

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(50);                                                               // 延时一段时间以便接收数据

                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[2] == 0x01 && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8
                    && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
                ClearReceiveBuf();          // 清除接收缓存
                return ret;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// GALMEZO5791进入开启自动校准模式
        /// </summary>
        public override bool CalibrateStart()
        {
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x57, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                     // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                  // 延时一段时间以便接收数据
                ReadRegister(0x02, ref data);
                return ((data & 0x1f) == 0x04);
                                                                       
            }
            catch { }
            return false;
        }

        /// <summary>
        /// GALMEZO5791退出自动校准模式
        /// </summary>
        public override bool CalibrateStop()
        {
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x58, 0x00, 0x00, 0x00);
            
            
            try
            {
                UInt16 data = 0;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                ReadRegister(0x02, ref data);
                return ((data & 0x1f) == 0x00);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// GALMEZO5791退出工作模式进入硬件输出模式
        /// </summary>
        public override bool OutputEnable()
        {
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x5A, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                ReadRegister(0x02, ref data);
                return ((data & 0x1f) == 0x02);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// GALMEZO5791进入格式工作模式
        /// </summary>
        public override bool OutputDisable()
        {
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x5B, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                ReadRegister(0x02, ref data);
                return ((data & 0x1f) == 0x00);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// GALMEZO5791退出芯片偏移校准模式
        /// </summary>
        public override bool OffsetAlignStop()
        {
            if (!SerialPortOpen())
            {
                return false;
            }

            ClearSendBuf();
            FillSendBuf(0x5C, 0x00, 0x00, 0x00);
            
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep((int)UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                ReadRegister(0x02, ref data);
                return ((data & 0x1f) == 0x00);
            }
            catch { }
            return false;
        }

        public override void DisConnected()
        {
            _SerialPort.DataReceived -= SerialPort_DataReceived;
        }

        /// <summary>
        /// 串口数据接收
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //延时保证数据接收完毕
            Thread.Sleep(1);
            if (_SerialPort.BytesToRead == ReceiveBuf.Length)
            {
                _SerialPort.Read(ReceiveBuf, 0, ReceiveBuf.Length);
            }

            //判断接收到的数据是否满足规定的格式
            if (ReceiveBuf[0] == 0xAB)
            {
                //系统发布KTH5791芯片结果数据
                eventAggregator.GetEvent<TransIntDataEvent>().Publish(new IntDataEventArgs()
                {
                    Data = (sbyte)(ReceiveBuf[3]),
                    Source = "GALMEZO5791UARTMode" 
                });
            }
        }
    }
}
