/*
 * Talks to a chip and its board over one shared serial port. Each public method builds a command
 * frame in a send buffer inherited from the base class and writes it. It then does one of three
 * things: returns at once, sleeps a fixed delay and checks ReceiveBuf once, or polls ReceiveBuf
 * through SendAndWait with resends. ReceiveBuf is filled on the port's event thread by
 * SerialPort_DataReceived, which takes only a whole fixed-length frame and publishes frames
 * starting with 0xAB as an event. Every other frame stays there for the waiting method to check.
 * Because all requests share that one buffer, calls must not overlap. The IAP methods are separate
 * steps that the caller puts in order; SCB_IAP_Start resets IAP_Progress, SCB_IAP_Write raises it
 * to 50 and SCB_IAP_Check raises it to 100.
 */
using Prism.Events;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using NordaRen.Events;
using NordaRen.Services;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// UART form of GALMEZO5791: it keeps no state of its own beyond the port reference and relies
    /// on the base class's buffers, delays and CRC helpers.
    /// </summary>
    class GALMEZO5791UARTMode : GALMEZO5791
    {
        /// <summary>
        /// GALMEZO5791UARTMode构造函数
        /// </summary>
        public GALMEZO5791UARTMode(IEventAggregator eventAggregator) : base(eventAggregator)
        {
            // The port comes from SerialPortService, so it is shared with the rest of the program;
            // opening and closing it happen elsewhere, and every method first checks
            // SerialPortOpen.
            _SerialPort = SerialPortService.GetSerialPortInstance();
            // Subscribing here means any instance created starts filling ReceiveBuf at once;
            // DisConnected must be called before the instance is dropped, or the shared port keeps
            // calling this handler and keeps the object alive.
            _SerialPort.DataReceived += SerialPort_DataReceived;                // 数据接收事件                
        }

        /// <summary>
        /// GALMEZO5791点亮芯片VDD
        /// </summary>
        public override void ConnectVDD(VDD_Index vddIndex, Power_Index powerIndex)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            // The send buffer is shared and reused by every command, so it is cleared before each
            // fill to drop bytes left by an earlier, longer command.
            ClearSendBuf();
            // Power commands are write-only: nothing waits for or checks a reply, so a lost frame
            // goes unnoticed by the caller.
            FillSendBuf((byte)CommandName.ConnectVDD, (byte)vddIndex, (byte)powerIndex, 0x00);

            _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
        }

        /// <summary>
        /// GALMEZO5791的VSPI接上到设备VDD
        /// </summary>
        public override void ConnectVSPI(VDD_Index vddIndex)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf((byte)CommandName.ConnectVSPI, (byte)vddIndex, 0x00, 0x00);

            _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
        }

        /// <summary>
        /// GALMEZO5791的VSPI断开
        /// </summary>
        public override void DisconnectVDD(VDD_Index vddIndex)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf((byte)CommandName.DisconnectVDD, (byte)vddIndex, 0x00, 0x00);
            _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
        }

        /// <summary>
        /// GALMEZO5791切换通讯协议
        /// </summary>
        public override void ChangeProtocol(GALMEZO5791CommMethod commMethod)
        {
            // 串口没打开的话直接返回
            if (!SerialPortOpen())
            {
                return;
            }

            ClearSendBuf();
            FillSendBuf((byte)CommandName.ChangeProtocol, (byte)commMethod, 0x00, 0x00);
            _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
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
            // The 16-bit value goes high byte first: data 0x1234 is sent as 0x12 then 0x34.
            FillSendBuf((byte)CommandName.WriteRegister, registerAddress, (byte)(data >> 8), (byte)data);
            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                                              // 发送数据
                // A single fixed wait, not polling: a reply that arrives later than
                // UARTDelayMsTime is judged against whatever ReceiveBuf held, and the write is
                // reported as failed.
                Thread.Sleep(UARTDelayMsTime);                                                                         // 延时一段时间以便接收数据
                // Accepts a reply with header 0xAA, second byte 0x01 and CalculateCRC's high and
                // low bytes at positions 4 and 5.
                bool ret = (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x01
                            && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf));  // 判断接收到的数据是否满足规定的格式

                // Cleared after checking so the next request cannot be satisfied by this reply.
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
            FillSendBuf((byte)CommandName.ReadRegister, registerAddress, 0x00, 0x00);
            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                               // 延时一段时间以便接收数据

                // Unlike WriteRegister, the second reply byte is not checked; only the header and
                // the CRC in bytes 4 and 5 decide success.
                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8
                    && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                {
                    // Register value is big-endian in bytes 2 and 3: 0x01, 0x02 gives 0x0102 =
                    // 258. On failure, data is left unchanged.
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
            FillSendBuf((byte)CommandName.GetMagneticField, 0x00, 0x00, 0x00);//数据发送类型

            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                  // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                             // 延时一段时间以便接收数据

                // The field reply is longer: two 16-bit values in bytes 2 to 5, then a CRC from
                // CalculateMagDataCRC in bytes 6 and 7, and the second byte must be 0x29.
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
            FillSendBuf((byte)CommandName.GetFirmwareVersion, 0x00, 0x00, 0x00);//数据发送类型

            try
            {
                bool ret = false;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                  // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                             // 延时一段时间以便接收数据

                // Same 8-byte layout as the field reply, but the second byte must echo the
                // GetFirmwareVersion command code.
                if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == (byte)CommandName.GetFirmwareVersion && ReceiveBuf[6] == CalculateMagDataCRC(ReceiveBuf) >> 8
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
                FillSendBuf23((byte)CommandName.RegisterParaSave, registerStruct);

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                // Waits a fixed 50 ms rather than UARTDelayMsTime, and success is marked by 0x01
                // in byte 2 rather than byte 1.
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
            FillSendBuf((byte)CommandName.CalibrateStart, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                     // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                                  // 延时一段时间以便接收数据
                // The reply to the calibrate command itself is not examined; the result is taken
                // from the low five bits of the status register read right after.
                ReadRegister((byte)Register_ADD.Status_ADD, ref data);
                return ((data & 0x1f) == (int)Chip_Status.AxisCalibrating);
                                                                       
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
            FillSendBuf((byte)CommandName.CalibrateStop, 0x00, 0x00, 0x00);
            
            
            try
            {
                UInt16 data = 0;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                // Success needs both a valid status read and the low five bits of the status equal
                // to Chip_Status.Idle; ReadRegister clears ReceiveBuf on its way out.
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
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
            FillSendBuf((byte)CommandName.OutputEnable, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                // As in CalibrateStart, the outcome comes from the status register, here compared
                // with Chip_Status.Outputting.
                ReadRegister((byte)Register_ADD.Status_ADD, ref data);
                return ((data & 0x1f) == (int)Chip_Status.Outputting);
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
            FillSendBuf((byte)CommandName.OutputDisable, 0x00, 0x00, 0x00);
            try
            {
                UInt16 data = 0;
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                // Returning to normal work is confirmed the same way as CalibrateStop: a valid
                // status read whose low five bits equal Chip_Status.Idle.
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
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
            FillSendBuf((byte)CommandName.OffsetAlignStop, 0x00, 0x00, 0x00);
            
            try
            {
                UInt16 data = 0;

                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);                    // 发送数据
                Thread.Sleep(UARTDelayMsTime);                                                 // 延时一段时间以便接收数据
                // Offset alignment end is confirmed by the status returning to Idle, judged the
                // same way as CalibrateStop.
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
            }
            catch { }
            return false;
        }

        public override void DisConnected()
        {
            // Detaches from the shared port; after this the instance no longer updates ReceiveBuf,
            // so the reply-checking methods will fail.
            _SerialPort.DataReceived -= SerialPort_DataReceived;
        }

        /// <summary>
        /// GALMEZO5791进入烧写模式
        /// </summary>
        public override IAP_Status GALMEZO5791_Enter_IAP()
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            ClearSendBuf();
            FillSendBuf((byte)CommandName.GALMEZO5791_EnterIAP, 0x00, 0x00, 0x00);
            try
            {
                // The reply must echo the first command byte and carry a valid CRC at bytes 4 and
                // 5; SendAndWait resends up to IAPRetryTime times.
                bool ret = SendAndWait(GALMEZO5791_Command, IAPRetryTime, () => ReceiveBuf[0] == GALMEZO5791_Command[0]
                            && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf));
                ClearReceiveBuf();          // 清除接收缓存
                return ret ? IAP_Status.OK : IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// GALMEZO5791退出烧写模式
        /// </summary>
        public override IAP_Status GALMEZO5791_Quit_IAP()
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            ClearIAPSendBuf();
            FillIAPSendBuf((byte)CommandName.GALMEZO5791_QuitIAP, 0x00, 0x00);
            try
            {
                // Uses the separate 64-byte IAP buffer, and no reply is awaited, so OK means only
                // that the write did not throw.
                _SerialPort.Write(IAP_Command, 0, IAP_Command.Length);                              // 发送数据，无应答
                return IAP_Status.OK;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// GALMEZO5791烧写初始化
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_Start()
        {
            // Start and End share one helper that differs only in the command byte.
            return GALMEZO5791_IAP_Command((byte)CommandName.GALMEZO5791_IAPStart);
        }

        /// <summary>
        /// GALMEZO5791写烧写数据，每包SendLength字节
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_Write(byte[] writeData)
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            // Splits the image into packets of SendLength bytes: with a packet size of 32 and 70
            // bytes, p runs 0, 1, 2 with lengths 32, 32, 6. An empty array sends nothing and
            // returns OK.
            for (int p = 0; p * SendLength < writeData.Length; p++)
            {
                int length = Math.Min(SendLength, writeData.Length - p * SendLength);
                ClearIAPSendBuf();
                // Frame layout: command, 0x01, packet index, payload length, payload from byte 4,
                // CRC in the last two bytes. The index is a single byte, so it wraps to 0 after
                // 255.
                IAP_Command[0] = (byte)CommandName.GALMEZO5791_IAPWrite;
                IAP_Command[1] = 0x01;
                IAP_Command[2] = (byte)p;
                IAP_Command[3] = (byte)length;
                Array.Copy(writeData, p * SendLength, IAP_Command, 4, length);
                // CRC is computed after the payload is copied and written high byte first into
                // bytes 62 and 63, so payloads must end before byte 62.
                ushort crc = CheckCRCSum(IAP_Command, 6);
                IAP_Command[62] = (byte)(crc >> 8);
                IAP_Command[63] = (byte)(crc & 0xff);
                try
                {
                    // A packet counts as acknowledged only if the reply echoes the command and
                    // packet index and passes CheckCRC; the first packet that fails stops the
                    // whole write.
                    if (!SendAndWait(IAP_Command, IAPRetryTime, () => ReceiveBuf[0] == IAP_Command[0] && ReceiveBuf[2] == IAP_Command[2]
                            && CheckCRC(IAP_Command, ReceiveBuf, 6, CheckCRCSum)))
                    {
                        return IAP_Status.RETRY_ERROR;
                    }
                }
                catch
                {
                    return IAP_Status.TRANS_ERROR;
                }
            }
            return IAP_Status.OK;
        }

        /// <summary>
        /// GALMEZO5791烧写结束
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_End()
        {
            return GALMEZO5791_IAP_Command((byte)CommandName.GALMEZO5791_IAPEnd);
        }

        /// <summary>
        /// SCB进入烧写模式，等待SCB重启
        /// </summary>
        public override IAP_Status SCB_Enter_IAP()
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            ClearSendBuf();
            FillSendBuf((byte)CommandName.SCB_EnterIAP, 0x00, 0x00, 0x00);
            try
            {
                _SerialPort.Write(GALMEZO5791_Command, 0, GALMEZO5791_Command.Length);
                // The board is not asked for a reply; a fixed 2-second wait gives it time to
                // restart, and clearing afterward drops anything it sent meanwhile.
                Thread.Sleep(2000);
                ClearReceiveBuf();
                return IAP_Status.OK;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// SCB退出烧写模式
        /// </summary>
        public override IAP_Status SCB_Quit_IAP()
        {
            return SCB_IAP_Command((byte)CommandName.SCB_QuitIAP);
        }

        /// <summary>
        /// SCB烧写初始化
        /// </summary>
        public override IAP_Status SCB_IAP_Start()
        {
            // Reset here so a new SCB update reports progress from 0 rather than from where the
            // last one stopped.
            IAP_Progress = 0;
            return SCB_IAP_Command((byte)CommandName.SCB_IAPStart);
        }

        /// <summary>
        /// SCB写烧写数据，进度0到50
        /// </summary>
        public override IAP_Status SCB_IAP_Write(byte[] writeData)
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            for (int p = 0; p * SendLength < writeData.Length; p++)
            {
                int length = Math.Min(SendLength, writeData.Length - p * SendLength);
                // Variable-length frame: three header bytes (command, packet index, length), the
                // payload, then two more bytes, giving 5 + length.
                byte[] IAPWriteCommand = new byte[5 + length];
                IAPWriteCommand[0] = (byte)CommandName.SCB_IAPWrite;
                IAPWriteCommand[1] = (byte)p;
                IAPWriteCommand[2] = (byte)length;
                Array.Copy(writeData, p * SendLength, IAPWriteCommand, 3, length);
                // calSum is applied to the finished frame, so it must come after the payload copy.
                calSum(ref IAPWriteCommand);
                try
                {
                    // The reply must echo the command and packet index and pass checkSum over the
                    // same length as the frame sent.
                    if (!SendAndWait(IAPWriteCommand, IAPRetryTime, () => ReceiveBuf[0] == IAPWriteCommand[0] && ReceiveBuf[1] == IAPWriteCommand[1]
                            && checkSum(ReceiveBuf, IAPWriteCommand.Length)))
                    {
                        return IAP_Status.RETRY_ERROR;
                    }
                }
                catch
                {
                    return IAP_Status.TRANS_ERROR;
                }
                // Maps bytes sent so far onto 0 to 50: after a packet ending at byte 400 of 1000,
                // progress is 400 × 50 / 1000 = 20.
                IAP_Progress = (1d * (p * SendLength + length)) * 50 / writeData.Length;
            }
            return IAP_Status.OK;
        }

        /// <summary>
        /// SCB读回Flash并与烧写数据比对，进度50到100
        /// </summary>
        public override IAP_Status SCB_IAP_Check(byte[] checkData)
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            // Read-back gets a fixed 5 tries per packet instead of IAPRetryTime.
            int checkRetryTime = 5;
            byte[] readBackData = new byte[checkData.Length];
            for (int p = 0; p * SendLength < checkData.Length; p++)
            {
                int length = Math.Min(SendLength, checkData.Length - p * SendLength);
                // Fixed 6-byte request: command, packet index, 0x01, requested length and two
                // bytes filled by calSum.
                byte[] IAPCheckCommand = new byte[6] { (byte)CommandName.SCB_IAPCheck, (byte)p, 0x01, (byte)length, 0x00, 0x00 };
                calSum(ref IAPCheckCommand);
                try
                {
                    // The reply is checked over 5 + length bytes, since it carries the requested
                    // payload plus the same framing as a write packet.
                    if (!SendAndWait(IAPCheckCommand, checkRetryTime, () => ReceiveBuf[0] == IAPCheckCommand[0] && ReceiveBuf[1] == IAPCheckCommand[1]
                            && checkSum(ReceiveBuf, 5 + length)))
                    {
                        return IAP_Status.RETRY_ERROR;
                    }
                    // Payload starts at byte 3 of the reply and is placed at the same offset as in
                    // the original image.
                    Array.Copy(ReceiveBuf, 3, readBackData, p * SendLength, length);
                }
                catch
                {
                    return IAP_Status.TRANS_ERROR;
                }
                // Same scale as SCB_IAP_Write shifted by 50, so a full write then a full check
                // ends at 100.
                IAP_Progress = 50 + (1d * (p * SendLength + length)) * 50 / checkData.Length;
            }
            // Comparison is done only after every packet is read back; a mismatch anywhere gives
            // CHECK_ERROR, and an empty image compares equal and returns OK.
            return checkData.SequenceEqual(readBackData) ? IAP_Status.OK : IAP_Status.CHECK_ERROR;
        }

        /// <summary>
        /// SCB烧写结束
        /// </summary>
        public override IAP_Status SCB_IAP_End()
        {
            return SCB_IAP_Command((byte)CommandName.SCB_IAPEnd);
        }

        /// <summary>
        /// 发送GALMEZO5791烧写的64字节指令并等待同指令应答
        /// </summary>
        private IAP_Status GALMEZO5791_IAP_Command(byte command)
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            ClearIAPSendBuf();
            // Command frame for GALMEZO5791 IAP steps: command byte, 0x01, 0x00 in the 64-byte IAP
            // buffer.
            FillIAPSendBuf(command, 0x01, 0x00);
            try
            {
                // Success needs a reply starting with the same command byte and passing CheckCRC
                // against the sent frame.
                bool ret = SendAndWait(IAP_Command, IAPRetryTime, () => IAP_Command[0] == ReceiveBuf[0] && CheckCRC(IAP_Command, ReceiveBuf, 6, CheckCRCSum));
                ClearReceiveBuf();          // 清除接收缓存
                return ret ? IAP_Status.OK : IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// 发送SCB烧写的6字节指令并等待同指令应答
        /// </summary>
        private IAP_Status SCB_IAP_Command(byte command)
        {
            if (!SerialPortOpen())
            {
                return IAP_Status.RETRY_ERROR;
            }

            // Fixed 6-byte SCB frame: command, 0x00, 0x01, 0x00 and two bytes set by calSum.
            byte[] IAPCommand = new byte[6] { command, 0x00, 0x01, 0x00, 0x00, 0x00 };
            calSum(ref IAPCommand);
            try
            {
                // RETRY_ERROR means no matching reply after all resends; TRANS_ERROR is kept for
                // exceptions from the port.
                return SendAndWait(IAPCommand, IAPRetryTime, () => IAPCommand[0] == ReceiveBuf[0] && checkSum(ReceiveBuf, IAPCommand.Length))
                    ? IAP_Status.OK : IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// 发送指令，在IAPTimeOutTime内等待应答满足条件，不满足则重发
        /// </summary>
        private bool SendAndWait(byte[] command, int retryTime, Func<bool> isAnswered)
        {
            // Each try resends the whole frame and waits up to IAPTimeOutTime ms, so the worst
            // case is about retryTime × IAPTimeOutTime ms; a retryTime of 0 or less returns false
            // without sending.
            for (int i = 0; i < retryTime; i++)
            {
                // Cleared before each send so an older frame in ReceiveBuf cannot satisfy
                // isAnswered for this try.
                ClearReceiveBuf();
                _SerialPort.Write(command, 0, command.Length);                                         // 发送数据
                Stopwatch timeout = Stopwatch.StartNew();
                // Polls every millisecond because ReceiveBuf is filled on the port's event thread,
                // not by this loop.
                while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                {
                    // isAnswered reads ReceiveBuf directly, so it sees a frame as soon as the
                    // event handler has copied it in.
                    if (isAnswered())
                    {
                        return true;
                    }
                    Thread.Sleep(1);
                }
            }
            return false;
        }

        /// <summary>
        /// 串口数据接收
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //延时保证数据接收完毕
            Thread.Sleep(1);
            // Only a pending byte count equal to ReceiveBuf's length is taken. Fewer bytes stay in
            // the port buffer until a later event finds the full frame, and a count above the
            // length is not read here.
            if (_SerialPort.BytesToRead == ReceiveBuf.Length)
            {
                // Overwrites the shared buffer in place; a waiting method sees the new frame on
                // its next check.
                _SerialPort.Read(ReceiveBuf, 0, ReceiveBuf.Length);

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
}
