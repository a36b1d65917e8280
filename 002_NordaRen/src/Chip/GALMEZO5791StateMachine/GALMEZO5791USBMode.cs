/*
 * Drives the measurement board over USB HID. Each operation fills a shared command buffer, sends
 * it as one HID report, and then spins on a shared receive buffer until a reply with the expected
 * header, echo and CRC or checksum appears or a timeout expires. Routine commands use
 * WorkRetryTime and WorkTimeOutTime, firmware-update commands use IAPRetryTime and IAPTimeOutTime,
 * and the power and protocol commands are sent without waiting for a reply. The GALMEZO5791_IAP_*
 * methods reuse the fixed IAP_Command frame, while the SCB_IAP_* methods build a sized frame per
 * block and move IAP_Progress from 0 to 50 while writing and from 50 to 100 while checking.
 * GALMEZO5701 commands share the same send path but read their replies from
 * GALMEZO5701_CmdReceiveBuf, and because no call locks these buffers, each exchange assumes no
 * other exchange is in flight.
 */
using Prism.Events;
using System.Diagnostics;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// USB HID variant of the GALMEZO5791 device class: it overrides the transport-neutral
    /// operations with request/reply exchanges over the base class's HID handle and buffers.
    /// </summary>
    internal class GALMEZO5791USBMode : GALMEZO5791
    {
        /// <summary>
        /// Only forwards the event aggregator to the base class; all buffers, timeouts and the HID
        /// handle come from there.
        /// </summary>
        public GALMEZO5791USBMode(IEventAggregator eventAggregator) : base(eventAggregator)
        {

        }
        /// <summary>
        /// Every outgoing frame passes through here, so this is the single place where the HID
        /// report layout is applied; the caller's array is not modified, a new array one byte
        /// longer is built instead.
        /// </summary>
        public void HID_Write(byte[] bytes) {
            byte[] report = new byte[bytes.Length + 1];

            // Byte 0 is the HID report ID, always 0x01, and the frame follows from byte 1; an
            // 8-byte command therefore goes out as a 9-byte report beginning 0x01.
            report[0] = 0x01;
            // Copies the whole caller array, so the report length is the frame length plus one,
            // whatever size the frame has.
            Array.Copy(bytes, 0, report, 1, bytes.Length);

            _USB_Hid.Write(report);
        }

        /// <summary>
        /// Fire-and-forget: the power command is written and the method returns without waiting for
        /// or checking any reply, so a caller cannot tell whether the board switched the supply.
        /// </summary>
        public override void ConnectVDD(VDD_Index vddIndex, Power_Index powerIndex)
        {
            // Nothing is sent when the HID device is not open; void commands just return silently.
            if (!USBOpen())
                return;
            // The send buffer is shared by all commands, so it is cleared first so that bytes from
            // a longer earlier command cannot leak into the fourth parameter position or beyond.
            ClearSendBuf();
            // Frame layout used by all FillSendBuf calls here: command code, then three parameter
            // bytes; here the VDD index and power index, with the last byte unused.
            FillSendBuf((byte)CommandName.ConnectVDD, (byte)vddIndex,(byte) powerIndex, 0);
            HID_Write(GALMEZO5791_Command);
        }

        /// <summary>
        /// Like ConnectVDD, sends one command carrying only the VDD index and returns without
        /// waiting for an answer.
        /// </summary>
        public override void ConnectVSPI(VDD_Index vddIndex)
        {
            if (!USBOpen())
                return;
            ClearSendBuf();
            FillSendBuf((byte)CommandName.ConnectVSPI, (byte)vddIndex, 0, 0);
            HID_Write(GALMEZO5791_Command);
        }

        /// <summary>
        /// Sends the disconnect command for the chosen VDD index without waiting for an
        /// acknowledgement.
        /// </summary>
        public override void DisconnectVDD(VDD_Index vddIndex)
        {
            if (!USBOpen())
                return;
            ClearSendBuf();
            FillSendBuf((byte)CommandName.DisconnectVDD, (byte)vddIndex, 0, 0); //关闭外部VDD供电
            HID_Write(GALMEZO5791_Command);
        }

        /// <summary>
        /// Tells the board which communication method to use with the chip; no reply is awaited, so
        /// the switch is assumed to take effect before the next command.
        /// </summary>
        public override void ChangeProtocol(GALMEZO5791CommMethod commMethod)
        {
            if (!USBOpen())
                return;
            ClearSendBuf();
            FillSendBuf((byte)CommandName.ChangeProtocol, (byte)commMethod, 0, 0);
            HID_Write(GALMEZO5791_Command);
        }

        /// <summary>
        /// Writes a 16-bit register value and succeeds once the board answers with a 0xAA header,
        /// 0x01 in byte 1 and a matching CRC; it returns false after WorkRetryTime unanswered
        /// attempts or on any exception.
        /// </summary>
        public override bool WriteRegister(byte registerAddress, ushort data)
        {
            if (!USBOpen())
                return false;
            try
            {
                bool success = false;
                ClearSendBuf();
                // Clearing the receive buffer before sending keeps an old reply that already
                // passes the header and CRC test from being taken as the answer to this write.
                ClearReceiveBuf();
                //"write"
                FillSendBuf((byte)CommandName.WriteRegister, registerAddress, (byte)(data >> 8), (byte)data);
                // Each pass resends the same frame; the frame is built once above, so every retry
                // is byte-for-byte identical.
                for (int i = 0; i < WorkRetryTime; i++)
                {
                    HID_Write(GALMEZO5791_Command);
                    // A fresh stopwatch per attempt gives each retry its own full WorkTimeOutTime
                    // window, so the worst case is about WorkRetryTime × WorkTimeOutTime
                    // milliseconds.
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    // The loop only reads ReceiveBuf and never sleeps, so it ends early only if
                    // the buffer is updated while it spins; otherwise it burns a core until the
                    // timeout.
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        // Reply layout checked here: byte 0 is 0xAA, byte 1 is 0x01, and bytes 4
                        // and 5 hold the high and low bytes of CalculateCRC over the buffer; CRC
                        // is recomputed for each comparison.
                        if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x01 && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        success = true;
                        break;
                    }
                   }
                // Reached on success and after the last failed attempt alike, so the buffer is
                // always left cleared for the next exchange.
                ClearReceiveBuf();
                return success;

            }
            catch
            { 
                // Any exception during the exchange is reported as false; the caller cannot tell a
                // transport fault from a missing reply.
                return false;
            }
        }

        /// <summary>
        /// Reads a 16-bit register with the same retry and timeout scheme as WriteRegister; data is
        /// only assigned when a valid reply arrives, so on failure it keeps the caller's value.
        /// </summary>
        public override bool ReadRegister(byte registerAddress, ref ushort data)
        {
            if (!USBOpen())
                return false;
            try
            {
                bool success = false;
                ClearSendBuf();
                ClearReceiveBuf();
                //"read"
                FillSendBuf((byte)CommandName.ReadRegister, registerAddress, 0, 0);
                for (int i = 0; i < WorkRetryTime; i++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        // Unlike the write reply, byte 1 must echo the requested register address,
                        // which ties the answer to this read rather than to any 0xAA frame with a
                        // valid CRC.
                        if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == registerAddress && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // The value is big-endian in bytes 2 and 3: a reply with 0x12 and 0x34
                        // there yields 0x1234.
                        data = (ushort)((ReceiveBuf[2] << 8) | ReceiveBuf[3]);
                        success = true;
                        break;
                    }
                }
                ClearReceiveBuf();
                return success;
            }
            catch { 
                return false; 
            }
        }

        /// <summary>
        /// Requests one X/Y magnetic field sample; unlike the register methods it sends only once
        /// and waits a single WorkTimeOutTime before giving up.
        /// </summary>
        public override bool GetMagneticField(ref ushort xMag,ref ushort yMag)
        {
            if (!USBOpen())
                return false;
            try
            {
                bool success = false;
                ClearSendBuf();
                ClearReceiveBuf();
                // The parameter bytes are all zero; the command code alone selects the
                // measurement.
                FillSendBuf((byte)CommandName.GetMagneticField, 0x00, 0, 0);
                HID_Write(GALMEZO5791_Command);
                Stopwatch timeout = Stopwatch.StartNew();
                bool answered = false;
                while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                {
                    // The field reply is two bytes longer than a register reply, so its CRC sits
                    // in bytes 6 and 7 and is checked with CalculateMagDataCRC instead of
                    // CalculateCRC; byte 1 must be 0x29.
                    if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == 0x29 && ReceiveBuf[6] == CalculateMagDataCRC(ReceiveBuf) >> 8 && ReceiveBuf[7] == (byte)CalculateMagDataCRC(ReceiveBuf))
                    {
                        answered = true;
                        break;
                    }
                 }
                if (answered)
                {
                    // X comes from bytes 2 and 3 and Y from bytes 4 and 5, each big-endian, so
                    // 0x01 0x00 0xFF 0x10 gives xMag 0x0100 and yMag 0xFF10.
                    xMag = (ushort)(ReceiveBuf[2] << 8 | ReceiveBuf[3]);
                    yMag = (ushort)(ReceiveBuf[4] << 8 | ReceiveBuf[5]);
                    success = true;
                }
                ClearReceiveBuf();
                return success;
            }
            catch {
                return false;

            }
        }

        /// <summary>
        /// Reads two 16-bit firmware version words, retrying like the register methods; on failure
        /// both ref values keep what the caller passed in.
        /// </summary>
        public override bool GetFirmwareVersion(ref ushort version1 ,ref ushort version2)
        {
            if (!USBOpen())
                return false;
            try
            {
                bool success = false;
                ClearSendBuf();
                ClearReceiveBuf();
                FillSendBuf((byte)CommandName.GetFirmwareVersion, 0x00, 0, 0);
                for (int i = 0; i < WorkRetryTime; i++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        // Uses the same 8-byte reply shape as the magnetic field reply, but byte 1
                        // must echo the GetFirmwareVersion command code.
                        if (ReceiveBuf[0] == 0xAA && ReceiveBuf[1] == (byte)CommandName.GetFirmwareVersion && ReceiveBuf[6] == CalculateMagDataCRC(ReceiveBuf) >> 8 && ReceiveBuf[7] == (byte)CalculateMagDataCRC(ReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // Both words are big-endian: version1 from bytes 2 and 3, version2 from
                        // bytes 4 and 5.
                        version1 = (ushort)((ReceiveBuf[2] << 8) | ReceiveBuf[3]);
                        version2 = (ushort)((ReceiveBuf[4] << 8) | ReceiveBuf[5]);
                        success = true;
                        break;
                    }
                }

                ClearReceiveBuf();
                return success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a register parameter set built from registerStruct and waits for an
        /// acknowledgement, retrying up to WorkRetryTime times.
        /// </summary>
        public override bool RegisterParaSave(RegisterStruct registerStruct)
        {
            if (!USBOpen())
                return false;
            try
            {
                bool success = false;
                ClearSendBuf();
                ClearReceiveBuf();
                // FillSendBuf23 lays the whole struct into the send buffer instead of the fixed
                // three parameter bytes used elsewhere.
                FillSendBuf23((byte)CommandName.RegisterParaSave,registerStruct);
                for (int i = 0; i < WorkRetryTime; i++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    //以50ms为超时触发条件
                    while (timeout.ElapsedMilliseconds < 50)
                    {
                        // The wait per attempt is a fixed 50 ms rather than WorkTimeOutTime, and
                        // success is signalled by 0x01 in byte 2, not byte 1 as in WriteRegister.
                        if (ReceiveBuf[0] == 0xAA && ReceiveBuf[2] == 0x01 && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        success = true;
                        break;
                    }
                }

                ClearReceiveBuf();
                return success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 启动校准
        /// </summary>
        /// <returns></returns>
        public override bool CalibrateStart()
        {
            if (!USBOpen())
                return false;
            try
            { 
                // data starts at 0 so that, if the status read below fails, the comparison sees a
                // zero status instead of an unassigned value.
                ushort data = 0;
                //"启动校准"
                ClearSendBuf();
                FillSendBuf((byte)CommandName.CalibrateStart, 0x00, 0, 0);
                // No reply to the start command itself is awaited; success is judged solely from
                // the status register read after the delay.
                HID_Write(GALMEZO5791_Command);
                // The pause gives the chip DelayMsTime milliseconds to change state before its
                // status register is read.
                Thread.Sleep(DelayMsTime);
                // The ReadRegister result is not checked here; on a failed read data stays 0 and
                // the status comparison alone decides the result.
                ReadRegister((byte)Register_ADD.Status_ADD, ref data);
                // Only the low five bits of the status register hold the chip state, so 0x1f masks
                // off the upper bits before comparing with AxisCalibrating.
                return ((data & 0x1f) == (int)Chip_Status.AxisCalibrating);
            }
            catch { return false; }
        }

        /// <summary>
        /// Leaves calibration and confirms it by reading back the status register, returning true
        /// only when the chip reports Idle.
        /// </summary>
        public override bool CalibrateStop()
        {
            if (!USBOpen())
                return false;
            try
            {
                ushort data = 0;
                //"退出校准"
                ClearSendBuf();
                FillSendBuf((byte)CommandName.CalibrateStop, 0x00, 0, 0);
                HID_Write(GALMEZO5791_Command);
                Thread.Sleep(DelayMsTime);
                // && short-circuits: a failed status read returns false before the masked state is
                // compared, so a leftover data value is never used.
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
            }
            catch { return false; }
        }

        /// <summary>
        /// Activates the chip's output and confirms it by reading the status register after
        /// DelayMsTime.
        /// </summary>
        public override bool OutputEnable()
        {
            if(!USBOpen())
                return false;
            try
            {
                ushort data = 0;
                ClearSendBuf();
                //"激活输出"
                FillSendBuf((byte)CommandName.OutputEnable, 0x00, 0, 0);
                HID_Write(GALMEZO5791_Command);
                Thread.Sleep(DelayMsTime);
                ReadRegister((byte)Register_ADD.Status_ADD, ref data);
                // As in CalibrateStart, the read result is ignored, and true requires the low five
                // status bits to equal Outputting.
                return ((data & 0x1f) == (int)Chip_Status.Outputting);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deactivates output and confirms the chip has returned to Idle through a successful
        /// status read.
        /// </summary>
        public override bool OutputDisable()
        {
            if (!USBOpen())
                return false;
            try
            {
                ushort data = 0;
                ClearSendBuf();
                //"未激活"
                FillSendBuf((byte)CommandName.OutputDisable, 0x00, 0, 0);
                HID_Write(GALMEZO5791_Command);
                Thread.Sleep(DelayMsTime);
                // Both the status read and the masked Idle state must hold; either failing gives
                // false.
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
            }
            catch { return false; }
        }

        /// <summary>
        /// 停止偏移补偿对齐
        /// </summary>
        /// <returns></returns>
        public override bool OffsetAlignStop()
        {
            if (!USBOpen())
                return false;
            try
            {
                // Ends offset alignment and, like CalibrateStop, treats a successful read showing
                // Idle in the low five bits as success.
                ushort data = 0;
                ClearSendBuf();
                //"退出偏移补偿对齐"
                FillSendBuf((byte)CommandName.OffsetAlignStop, 0x00, 0, 0);
                HID_Write(GALMEZO5791_Command);
                Thread.Sleep(DelayMsTime);
                return ReadRegister((byte)Register_ADD.Status_ADD, ref data) && ((data & 0x1f) == (int)Chip_Status.Idle);
            }
            catch { return false; }
        }

        /// <summary>
        /// No action is taken on disconnection in USB mode.
        /// </summary>
        public override void DisConnected()
        {
        }

        /// <summary>
        /// Asks the main chip to enter its update mode using the routine command frame; OK means an
        /// echoed reply arrived within IAPRetryTime attempts.
        /// </summary>
        public override IAP_Status GALMEZO5791_Enter_IAP()
        {
            // A closed device is reported as RETRY_ERROR, the same status as exhausting all
            // attempts.
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                ClearSendBuf();
                FillSendBuf((byte)CommandName.GALMEZO5791_EnterIAP, 0x00, 0, 0);
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        // The reply must start with the same command code that was sent rather
                        // than 0xAA, and its CRC must sit in bytes 4 and 5.
                        if (ReceiveBuf[0] == GALMEZO5791_Command[0] && ReceiveBuf[4] == CalculateCRC(ReceiveBuf) >> 8 && ReceiveBuf[5] == (byte)CalculateCRC(ReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // The receive buffer is cleared only on success; after all attempts fail
                        // it is left as it was.
                        ClearReceiveBuf();
                        return IAP_Status.OK;
                    }
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                // TRANS_ERROR distinguishes an exception during sending or matching from a plain
                // lack of answer.
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// Sends the quit command once and returns OK as soon as the write returns; no reply is
        /// waited for.
        /// </summary>
        public override IAP_Status GALMEZO5791_Quit_IAP()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                // The update path has its own frame, IAP_Command, which is cleared and filled
                // separately from the routine send buffer.
                ClearIAPSendBuf();
                FillIAPSendBuf((byte)CommandName.GALMEZO5791_QuitIAP, 0x00, 0x00);
                HID_Write(IAP_Command);
                return IAP_Status.OK;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }

        }

        /// <summary>
        /// Opens an update session on the main chip and waits for an echoed, CRC-checked reply,
        /// retrying up to IAPRetryTime times.
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_Start()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                ClearIAPSendBuf();
                // The three arguments are the command code, 0x01 and 0x00; FillIAPSendBuf places
                // them in IAP_Command.
                FillIAPSendBuf((byte)CommandName.GALMEZO5791_IAPStart, 0x01, 0x00);
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(IAP_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        // A reply counts when its first byte equals the command byte sent and
                        // CheckCRC accepts the sent and received buffers with a length of 6 and
                        // CheckCRCSum.
                        if (IAP_Command[0] == ReceiveBuf[0] && CheckCRC(IAP_Command, ReceiveBuf, 6, CheckCRCSum))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        ClearReceiveBuf();
                        return IAP_Status.OK;
                    }
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// Sends an image to the main chip in blocks of SendLength bytes, each in its own
        /// IAP_Command frame; the first block that stays unanswered after IAPRetryTime attempts
        /// stops the transfer with RETRY_ERROR.
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_Write(byte[] writeData)
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;

            ushort crc;
            int p = 0;
            // Ceiling division: with 130 bytes and SendLength 56, 130 % 56 is 18, so writeCount is
            // 130 / 56 + 1 = 3; an empty array gives 0 blocks and immediate OK.
            int writeCount = ((writeData.Length % SendLength != 0) ? (writeData.Length / SendLength + 1) : (writeData.Length / SendLength));
            int frameLength;
            for (int i = 0; i < writeCount; i++)
            {
                // Frame length is payload plus 6 bytes of overhead; in the 130-byte, SendLength 56
                // example the blocks give 62, 62 and then 6 + 130 − 112 = 24, so the last payload
                // is 18 bytes.
                frameLength = ((writeData.Length - (p + 1) * SendLength) > 0) ? SendLength + 6 : (6 + writeData.Length - p * SendLength);
                ClearIAPSendBuf();
                // Header layout: command, 0x01, block index and payload length; the index byte is
                // p truncated to a byte, so block 256 is sent with index 0.
                IAP_Command[0] = (byte)CommandName.GALMEZO5791_IAPWrite;
                IAP_Command[1] = 0x01;
                IAP_Command[2] = (byte)p;
                IAP_Command[3] = (byte)(frameLength - 6);
                // The payload starts at offset 4, right after the header, and is taken from offset
                // p × SendLength in the image.
                Array.Copy(writeData, p * SendLength, IAP_Command, 4, frameLength - 6);
                // CheckCRCSum is given the frame and 6; its result is stored big-endian in bytes
                // 62 and 63, so IAP_Command must be at least 64 bytes long.
                crc = CheckCRCSum(IAP_Command, 6);
                IAP_Command[62] = (byte)(crc >> 8);
                IAP_Command[63] = (byte)(crc & 0xff);
                try
                {
                    bool answered = false;
                    // The same frame is resent on each attempt; only a matching reply advances p,
                    // so p always equals the block number when the next frame is built.
                    for (int j = 0; j < IAPRetryTime; j++)
                    {
                        HID_Write(IAP_Command);
                        Stopwatch timeout = Stopwatch.StartNew();
                        while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                        {
                            // A reply must echo the command and block index and pass CheckCRC with
                            // the frame length, so an answer to an earlier block cannot be taken
                            // for the current one.
                            if (ReceiveBuf[0] == IAP_Command[0] && ReceiveBuf[2] == IAP_Command[2] && CheckCRC(IAP_Command, ReceiveBuf, 6, frameLength, CheckCRCSum))
                            {
                                // Zeroing the echoed command and index bytes stops this reply from
                                // satisfying the match again if the buffer is checked before a new
                                // reply arrives.
                                ReceiveBuf[0] = 0x00;
                                ReceiveBuf[2] = 0x00;
                                p++;
                                answered = true;
                                break;
                            }
                        }
                        if (answered)
                        {
                            break;
                        }
                        // Only after the last attempt fails does the method give up; earlier
                        // failures fall through to another send.
                        if (j == IAPRetryTime - 1)
                        {
                            return IAP_Status.RETRY_ERROR;
                        }
                    }
                }
                catch
                {
                    // An exception during one block aborts the whole transfer; blocks already sent
                    // are not rolled back.
                    return IAP_Status.TRANS_ERROR;
                }
            }
            // OK means every block was acknowledged; it does not verify what the chip stored.
            return IAP_Status.OK;
        }

        /// <summary>
        /// Closes the main chip's update session with the same echo and CheckCRC test as
        /// GALMEZO5791_IAP_Start.
        /// </summary>
        public override IAP_Status GALMEZO5791_IAP_End()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                ClearIAPSendBuf();
                FillIAPSendBuf((byte)CommandName.GALMEZO5791_IAPEnd, 0x01, 0x00);
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(IAP_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        if (IAP_Command[0] == ReceiveBuf[0] && CheckCRC(IAP_Command, ReceiveBuf, 6, CheckCRCSum))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        ClearReceiveBuf();
                        return IAP_Status.OK;
                    }
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// Switches the board into its own update mode: the command is written once and, after a
        /// fixed two-second pause, OK is returned without looking for any reply.
        /// </summary>
        public override IAP_Status SCB_Enter_IAP()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                ClearSendBuf();
                FillSendBuf((byte)CommandName.SCB_EnterIAP, 0x00, 0, 0);
                byte i = 0x00;
                // The loop body returns on its first pass, so at most one write happens;
                // RETRY_ERROR is reachable only when IAPRetryTime is 0.
                while (i < IAPRetryTime)
                {
                    HID_Write(GALMEZO5791_Command);
                    // The two-second sleep blocks the calling thread; the receive buffer is
                    // cleared afterwards so anything sent during the switch is discarded.
                    Thread.Sleep(2000);
                    ClearReceiveBuf();
                    return IAP_Status.OK;
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// Leaves the board's update mode and waits for an echoed reply that passes checkSum,
        /// retrying up to IAPRetryTime times.
        /// </summary>
        public override IAP_Status SCB_Quit_IAP()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                // SCB update frames are six bytes: command, two bytes of arguments, a zero byte,
                // and two bytes that calSum fills in.
                byte[] IAPQuitCommand = new byte[6] { (byte)CommandName.SCB_QuitIAP, 0x00, 0x01, 0x00, 0x00, 0x00 };
                // calSum is given the array by reference and completes the frame before the first
                // send; the same finished frame is reused on every retry.
                calSum(ref IAPQuitCommand);
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(IAPQuitCommand);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        // The reply must echo the command byte and pass checkSum over the first
                        // six bytes, the length of the frame that was sent.
                        if (IAPQuitCommand[0] == ReceiveBuf[0] && checkSum(ReceiveBuf, IAPQuitCommand.Length))
                        {
                            answered = true;
                            break;
                        }
                    }

                    if (answered)
                    {
                        return IAP_Status.OK;
                    }
                    // Clearing between attempts drops a partial or corrupt reply so the next
                    // attempt waits only for a fresh one.
                    ClearReceiveBuf();
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        /// <summary>
        /// Starts a board update session and resets IAP_Progress to 0 so the write and check phases
        /// can report from a clean start.
        /// </summary>
        public override IAP_Status SCB_IAP_Start()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                byte[] IAPStartCommand = new byte[6] { (byte)CommandName.SCB_IAPStart, 0x00, 0x01, 0x00, 0x00, 0x00 };
                calSum(ref IAPStartCommand);
                // Progress is reset before any reply is seen, so even a failed start leaves the
                // display at 0.
                IAP_Progress = 0;
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(IAPStartCommand);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        if (IAPStartCommand[0] == ReceiveBuf[0] && checkSum(ReceiveBuf, IAPStartCommand.Length))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        return IAP_Status.OK;
                    }
                    // On the last failed attempt RETRY_ERROR is returned directly, so the return
                    // after the loop is reached only when IAPRetryTime is 0.
                    if (i == IAPRetryTime - 1)
                    {
                        return IAP_Status.RETRY_ERROR;
                    }
                    ClearReceiveBuf();
                }
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
            // With zero retries the loop never runs and this returns OK without sending anything.
            return IAP_Status.OK;
        }

        /// <summary>
        /// Writes an image to the board in blocks of SendLength bytes, each in a freshly sized
        /// frame, and moves IAP_Progress from 0 up to 50.
        /// </summary>
        public override IAP_Status SCB_IAP_Write(byte[] writeData)
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;

            int writeLength = 0, receivedDataLength = 0;
            int p = 0;
            // Same ceiling division as the main-chip writer: 130 bytes with SendLength 56 give 3
            // blocks.
            int writeCount = ((writeData.Length % SendLength != 0) ? (writeData.Length / SendLength + 1) : (writeData.Length / SendLength));
            for (int i = 0; i < writeCount; i++)
            {
                byte[] IAPWriteCommand;
                // A block is full-size while more than SendLength bytes remain after it; otherwise
                // it is the last block and carries whatever is left, possibly exactly SendLength
                // bytes.
                if ((writeData.Length - (p + 1) * SendLength) > 0)
                {

                    // Frame size is five bytes plus the payload: command, block index and length
                    // in front, and two trailing bytes completed by calSum.
                    IAPWriteCommand = new byte[5 + SendLength];
                    IAPWriteCommand[0] = (byte)CommandName.SCB_IAPWrite;
                    IAPWriteCommand[1] = (byte)p;
                    IAPWriteCommand[2] = SendLength;
                    // The reply is expected to be as long as the frame sent, so checkSum is told
                    // to cover 5 + SendLength bytes.
                    receivedDataLength = 5 + SendLength;

                    Array.Copy(writeData, p * SendLength, IAPWriteCommand, 3, SendLength);
                    calSum(ref IAPWriteCommand);
                    // writeLength counts bytes sent before the reply arrives; it is the basis for
                    // the progress value once the block is acknowledged.
                    writeLength += SendLength;
                    try
                    {
                        bool answered = false;
                        for (int j = 0; j < IAPRetryTime; j++)
                        {
                            HID_Write(IAPWriteCommand);
                            Stopwatch timeout = Stopwatch.StartNew();
                            while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                            {
                                // The reply must echo the command and block index and pass
                                // checkSum over the reply's expected length.
                                if (ReceiveBuf[0] == IAPWriteCommand[0] && ReceiveBuf[1] == IAPWriteCommand[1] && checkSum(ReceiveBuf, receivedDataLength))
                                {
                                    ReceiveBuf[0] = 0x00;
                                    ReceiveBuf[1] = 0x00;
                                    // Writing covers the first half of the progress range: after
                                    // 56 of 130 bytes it is 56 × 50 / 130 ≈ 21.5, and after all
                                    // 130 it is 50.
                                    IAP_Progress = (1d * writeLength) * 50 / writeData.Length;
                                    answered = true;
                                    break;
                                }
                            }
                            if (answered)
                            {
                                break;
                            }
                            if (j == IAPRetryTime - 1)
                            {
                                return IAP_Status.RETRY_ERROR;
                            }
                            // The buffer is cleared before a retry so that a stale reply from this
                            // attempt cannot be matched on the next one.
                            ClearReceiveBuf();
                        }
                    }
                    catch
                    {
                        return IAP_Status.TRANS_ERROR;
                    }
                }
                else
                {
                    // The last frame is sized to the bytes remaining: in the 130-byte example, 5 +
                    // 130 − 112 = 23 bytes carrying an 18-byte payload.
                    IAPWriteCommand = new byte[5 + writeData.Length - p * SendLength];
                    IAPWriteCommand[0] = (byte)CommandName.SCB_IAPWrite;
                    IAPWriteCommand[1] = (byte)p;
                    IAPWriteCommand[2] = (byte)(writeData.Length - p * SendLength);
                    receivedDataLength = 5 + writeData.Length - p * SendLength;
                    Array.Copy(writeData, p * SendLength, IAPWriteCommand, 3, writeData.Length - p * SendLength);
                    calSum(ref IAPWriteCommand);
                    writeLength += writeData.Length - p * SendLength;
                    try
                    {
                        bool answered = false;
                        for (int j = 0; j < IAPRetryTime; j++)
                        {
                            HID_Write(IAPWriteCommand);
                            Stopwatch timeout = Stopwatch.StartNew();
                            while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                            {
                                if (ReceiveBuf[0] == IAPWriteCommand[0] && ReceiveBuf[1] == IAPWriteCommand[1] && checkSum(ReceiveBuf, receivedDataLength))
                                {
                                    IAP_Progress = (1d * writeLength) * 50 / writeData.Length;
                                    ReceiveBuf[0] = 0x00;
                                    ReceiveBuf[1] = 0x00;
                                    answered = true;
                                    break;
                                }
                            }
                            if (answered)
                            {
                                break;
                            }
                            if (j == IAPRetryTime - 1)
                            {
                                return IAP_Status.RETRY_ERROR;
                            }
                            ClearReceiveBuf();
                        }
                    }
                    catch
                    {
                        return IAP_Status.TRANS_ERROR;
                    }
                }
                // p advances only after the block was acknowledged; a failure has already
                // returned, so p always matches the loop counter.
                p++;
            }
            return IAP_Status.OK;
        }

        /// <summary>
        /// Reads the image back from the board block by block, then compares it byte for byte with
        /// checkData; IAP_Progress runs from 50 to 100 during the read-back.
        /// </summary>
        public override IAP_Status SCB_IAP_Check(byte[] checkData)
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;

            int checkLength = 0, receivedDataLength = 0;
            // The read-back uses its own fixed count of five attempts per block instead of
            // IAPRetryTime.
            int checkRetryTime = 5;
            int p = 0;
            // The read-back copy is assembled here and is compared with checkData only after every
            // block has arrived.
            byte[] readBackData = new byte[checkData.Length];
            // A single six-byte request frame is reused for all blocks; only the index and length
            // bytes change, and calSum is reapplied each time.
            byte[] IAPCheckCommand = new byte[6] { (byte)CommandName.SCB_IAPCheck, 0x00, 0x01, 0x00, 0x00, 0x00 };
            int checkCount = ((checkData.Length % SendLength != 0) ? (checkData.Length / SendLength + 1) : (checkData.Length / SendLength));

            for (int i = 0; i < checkCount; i++)
            {
                if ((checkData.Length - (p + 1) * SendLength) > 0)
                {
                    IAPCheckCommand[1] = (byte)p;
                    // Byte 3 holds the number of bytes requested; byte 2 stays 0x01 from the
                    // initial frame.
                    IAPCheckCommand[3] = SendLength;
                    // A full block reply is SendLength bytes of data plus five bytes of header and
                    // checksum, which is the length checkSum must cover.
                    receivedDataLength = SendLength + 5;

                    checkLength += SendLength;
                    // The checksum must be recomputed after the index and length change, otherwise
                    // the frame would carry the previous block's checksum.
                    calSum(ref IAPCheckCommand);
                    try
                    {
                        bool answered = false;
                        for (int j = 0; j < checkRetryTime; j++)
                        {
                            HID_Write(IAPCheckCommand);
                            Stopwatch timeout = Stopwatch.StartNew();
                            while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                            {
                                if (ReceiveBuf[0] == IAPCheckCommand[0] && ReceiveBuf[1] == IAPCheckCommand[1] && checkSum(ReceiveBuf, receivedDataLength))
                                {
                                    // The check phase fills the second half of the progress range:
                                    // after 56 of 130 bytes it reads 50 + 21.5 = 71.5.
                                    IAP_Progress = 50 + (1d * checkLength) * 50 / checkData.Length;
                                    ReceiveBuf[0] = 0x00;
                                    ReceiveBuf[1] = 0x00;
                                    answered = true;
                                    break;
                                }

                            }
                            if (answered)
                            {
                                break;
                            }
                            if (j == checkRetryTime - 1)
                            {
                                return IAP_Status.RETRY_ERROR;
                            }
                        }
                        // The data is taken from offset 3 of the reply; the bytes zeroed just
                        // before, at 0 and 1, lie outside the copied range.
                        Array.Copy(ReceiveBuf, 3, readBackData, p * SendLength, SendLength);
                    }
                    catch
                    {
                        return IAP_Status.TRANS_ERROR;
                    }
                }
                else
                {
                    IAPCheckCommand[1] = (byte)p;
                    // The last request asks for only the remaining bytes, 18 in the 130-byte,
                    // SendLength 56 example.
                    IAPCheckCommand[3] = (byte)(checkData.Length - p * SendLength);
                    receivedDataLength = 5 + checkData.Length - p * SendLength;

                    checkLength += (checkData.Length - p * SendLength);
                    calSum(ref IAPCheckCommand);
                    try
                    {
                        bool answered = false;
                        for (int j = 0; j < checkRetryTime; j++)
                        {
                            HID_Write(IAPCheckCommand);
                            Stopwatch timeout = Stopwatch.StartNew();
                            while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                            {
                                if (ReceiveBuf[0] == IAPCheckCommand[0] && ReceiveBuf[1] == IAPCheckCommand[1] && checkSum(ReceiveBuf, receivedDataLength))
                                {
                                    IAP_Progress = 50 + (1d * checkLength) * 50 / checkData.Length;
                                    ReceiveBuf[0] = 0x00;
                                    ReceiveBuf[1] = 0x00;
                                    answered = true;
                                    break;
                                }
                            }
                            if (answered)
                            {
                                break;
                            }
                            if (j == checkRetryTime - 1)
                            {
                                return IAP_Status.RETRY_ERROR;
                            }
                        }
                        // Copies just the remaining bytes so readBackData ends exactly at
                        // checkData's length.
                        Array.Copy(ReceiveBuf, 3, readBackData, p * SendLength, checkData.Length - p * SendLength);
                    }
                    catch
                    {
                        return IAP_Status.TRANS_ERROR;
                    }
                }
                p++;
            }
            // The first differing byte returns CHECK_ERROR; OK is returned only when every
            // read-back byte matches.
            for (int i = 0; i < checkData.Length; i++)
            {
                if (checkData[i] != readBackData[i])
                {
                    return IAP_Status.CHECK_ERROR;
                }
            }
            return IAP_Status.OK;
        }

        /// <summary>
        /// Ends the board update session, waiting for an echoed reply that passes checkSum and
        /// clearing the buffer between attempts.
        /// </summary>
        public override IAP_Status SCB_IAP_End()
        {
            if (!USBOpen())
                return IAP_Status.RETRY_ERROR;
            try
            {
                byte[] IAPEndCommand = new byte[6] { (byte)CommandName.SCB_IAPEnd, 0x00, 0x01, 0x00, 0x00, 0x00 };
                calSum(ref IAPEndCommand);
                for (byte i = 0; i < IAPRetryTime; i++)
                {
                    HID_Write(IAPEndCommand);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < IAPTimeOutTime)
                    {
                        if (ReceiveBuf[0] == IAPEndCommand[0] && checkSum(ReceiveBuf, IAPEndCommand.Length))
                        {
                            answered = true;
                            break;
                        }
                    }

                    if (answered)
                    {
                        return IAP_Status.OK;
                    }
                    ClearReceiveBuf();
                }
                return IAP_Status.RETRY_ERROR;
            }
            catch
            {
                return IAP_Status.TRANS_ERROR;
            }
        }

        // ===================== GALMEZO5701 继电器控制实现 =====================

        /// <summary>
        /// GALMEZO5701继电器激活
        /// </summary>
        public override bool GALMEZO5701_Enable(byte i2cAddrConfig)
        {
            // Turns the GALMEZO5701 relay on with the given I2C address configuration and returns
            // the status byte of its reply, where 1 means success.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                // GALMEZO5701 replies are read from their own buffer, so that buffer, not
                // ReceiveBuf, is cleared before sending.
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_Enable, i2cAddrConfig, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        // The reply must start with 0xAA, echo the Enable command code in byte 1,
                        // and carry CalculateCRC of its buffer in bytes 4 and 5.
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Enable &&
                            GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // A CRC-valid reply can still report failure: only status byte 2 equal to
                        // 1 gives true, and a negative answer is not retried.
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                // After all attempts time out the buffer is cleared and false is returned.
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701继电器关闭
        /// </summary>
        public override bool GALMEZO5701_Disable()
        {
            // Turns the relay off; unlike Enable, any valid reply gives true regardless of its
            // status byte.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_Disable, 0x00, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Disable &&
                            GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // The status byte is not examined here, so a device that answers with a
                        // failure status is still reported as disabled.
                        ClearGALMEZO5701CmdReceiveBuf();
                        return true;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701写寄存器
        /// </summary>
        public override bool GALMEZO5701_WriteReg(byte regAddr, ushort data)
        {
            // Writes a 16-bit value to a GALMEZO5701 register and returns true only when a valid
            // reply has status 1.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                // The value is split big-endian into the last two parameter bytes: 0x03E8 goes out
                // as 0x03, 0xE8.
                FillSendBuf((byte)CommandName.GALMEZO5701_WriteReg, regAddr, (byte)(data >> 8), (byte)data);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_WriteReg &&
                            GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701读寄存器
        /// </summary>
        public override bool GALMEZO5701_ReadReg(byte regAddr, ref ushort data)
        {
            // Reads a 16-bit GALMEZO5701 register; data is assigned only when a valid reply
            // reports status 1.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_ReadReg, regAddr, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        // This reply carries status plus two data bytes, five bytes before the
                        // CRC, so its CRC comes from CalculateCRC5 and sits in bytes 5 and 6.
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_ReadReg &&
                            GALMEZO5701_CmdReceiveBuf[5] == CalculateCRC5(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[6] == (byte)CalculateCRC5(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        // A failing status ends the call at once instead of retrying, and data is
                        // left untouched.
                        if (GALMEZO5701_CmdReceiveBuf[2] != 1)
                        {
                            ClearGALMEZO5701CmdReceiveBuf();
                            return false;
                        }
                        // The register value is big-endian in bytes 3 and 4, after the status
                        // byte.
                        data = (ushort)((GALMEZO5701_CmdReceiveBuf[3] << 8) | GALMEZO5701_CmdReceiveBuf[4]);
                        ClearGALMEZO5701CmdReceiveBuf();
                        return true;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701读芯片ID
        /// </summary>
        public override bool GALMEZO5701_ReadChipId(ref ushort chipId)
        {
            // Reads the GALMEZO5701 chip ID using the same seven-byte reply shape and CRC5 check
            // as GALMEZO5701_ReadReg.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_ReadChipId, 0x00, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_ReadChipId &&
                            GALMEZO5701_CmdReceiveBuf[5] == CalculateCRC5(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[6] == (byte)CalculateCRC5(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[2] != 1)
                        {
                            ClearGALMEZO5701CmdReceiveBuf();
                            return false;
                        }
                        // The ID is big-endian in bytes 3 and 4; with any failure chipId keeps the
                        // caller's value.
                        chipId = (ushort)((GALMEZO5701_CmdReceiveBuf[3] << 8) | GALMEZO5701_CmdReceiveBuf[4]);
                        ClearGALMEZO5701CmdReceiveBuf();
                        return true;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701软复位
        /// </summary>
        public override bool GALMEZO5701_SoftReset()
        {
            // Sends a soft reset to the GALMEZO5701 and returns the status byte of the first valid
            // reply, where 1 means success.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_SoftReset, 0x00, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_SoftReset &&
                            GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701连续模式
        /// </summary>
        public override bool GALMEZO5701_Continuous(byte selMask, ushort intervalMs)
        {
            // Starts continuous conversion on the channels in selMask at the given interval; it
            // sends once and waits a fixed 300 ms, with no retries.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                // The interval is sent big-endian: 1000 ms is 0x03E8, giving parameter bytes 0x03
                // and 0xE8 after the channel mask.
                FillSendBuf((byte)CommandName.GALMEZO5701_Continuous, selMask, (byte)(intervalMs >> 8), (byte)intervalMs);
                HID_Write(GALMEZO5791_Command);

                Stopwatch timeout = Stopwatch.StartNew();
                // The fixed 300 ms window is used instead of WorkTimeOutTime; if no valid reply
                // arrives the buffer is cleared and false returned.
                while (timeout.ElapsedMilliseconds < 300)
                {
                    if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                        GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Continuous &&
                        GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                        GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                    {
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701单次转换
        /// </summary>
        public override bool GALMEZO5701_Single(byte selMask, ref byte[] data)
        {
            // Triggers one conversion on the channels in selMask and returns their raw bytes; the
            // reply is variable-length, so its layout depends on how many channels were selected.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_Single, selMask, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    // Each attempt waits a fixed 200 ms, and the buffer is cleared between
                    // attempts so the next one starts clean.
                    while (timeout.ElapsedMilliseconds < 200)
                    {
                        // The Length test is on the buffer's array size, not on how many bytes
                        // arrived; header and echoed command are what select the reply.
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA && GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Single && GALMEZO5701_CmdReceiveBuf.Length >= 6)
                        {
                            // A zero status marks an error reply with the usual six-byte CRC
                            // layout; only when that CRC matches does the call return false,
                            // otherwise it keeps waiting.
                            if (GALMEZO5701_CmdReceiveBuf[2] == 0)
                            {
                                if (GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                                    GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                                {
                                    ClearGALMEZO5701CmdReceiveBuf();
                                    return false;
                                }
                            }
                            else
                            {
                                // Counts the selected channels among the low four bits of selMask,
                                // two bytes each: 0x0B has bits 0, 1 and 3 set, so dataLen is 6;
                                // higher bits are ignored.
                                int dataLen = 0;
                                for (int b = 0; b < 4; b++)
                                {
                                    if ((selMask & (1 << b)) != 0) dataLen++;
                                }
                                dataLen *= 2;

                                // The checksum covers the header, command, status and data, so
                                // with dataLen 6 it sums bytes 0 through 8.
                                int totalDataLen = 3 + dataLen;
                                ushort sum = 0;
                                // At most 3 + 8 = 11 bytes of at most 255 each are added, a sum of
                                // 2805 or less, so the ushort cannot wrap.
                                for (int b = 0; b < totalDataLen; b++) sum += GALMEZO5701_CmdReceiveBuf[b];

                                // The checksum follows the data big-endian: with dataLen 6 it is
                                // read from bytes 9 and 10.
                                ushort checksum = (ushort)((GALMEZO5701_CmdReceiveBuf[3 + dataLen] << 8) | GALMEZO5701_CmdReceiveBuf[4 + dataLen]);
                                if (sum == checksum)
                                {
                                    // data is replaced by a new array holding only the channel
                                    // bytes, starting after the status byte at offset 3.
                                    data = new byte[dataLen];
                                    Array.Copy(GALMEZO5701_CmdReceiveBuf, 3, data, 0, dataLen);
                                    ClearGALMEZO5701CmdReceiveBuf();
                                    return true;
                                }
                            }
                        }
                    }
                    // When an attempt times out, including after a reply whose checksum did not
                    // match, the buffer is cleared before the frame is resent.
                    ClearGALMEZO5701CmdReceiveBuf();
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701唤醒
        /// </summary>
        public override bool GALMEZO5701_Wakeup(byte selMask)
        {
            // Wakes the GALMEZO5701 channels in selMask and returns true only for a valid reply
            // whose status byte is 1.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_Wakeup, selMask, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    bool answered = false;
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                            GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Wakeup &&
                            GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                            GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                        {
                            answered = true;
                            break;
                        }
                    }
                    if (answered)
                    {
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701进入空闲
        /// </summary>
        public override bool GALMEZO5701_Idle()
        {
            // Puts the GALMEZO5701 into idle with one send and a fixed 300 ms wait, returning the
            // reply's status as the result.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_Idle, 0x00, 0x00, 0x00);
                HID_Write(GALMEZO5791_Command);

                Stopwatch timeout = Stopwatch.StartNew();
                while (timeout.ElapsedMilliseconds < 300)
                {
                    if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA &&
                        GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_Idle &&
                        GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                        GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                    {
                        bool result = GALMEZO5701_CmdReceiveBuf[2] == 1;
                        ClearGALMEZO5701CmdReceiveBuf();
                        return result;
                    }
                }
                ClearGALMEZO5701CmdReceiveBuf();
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// GALMEZO5701读取帧数据
        /// </summary>
        public override bool GALMEZO5701_ReadFrame(byte selMask, ref byte[] data)
        {
            // Reads one frame of data for the channels in selMask, decoding the same
            // variable-length reply as GALMEZO5701_Single but waiting WorkTimeOutTime per attempt
            // instead of 200 ms.
            if (!USBOpen()) return false;
            try
            {
                ClearSendBuf();
                ClearGALMEZO5701CmdReceiveBuf();
                FillSendBuf((byte)CommandName.GALMEZO5701_ReadFrame, selMask, 0x00, 0x00);

                for (int retry = 0; retry < WorkRetryTime; retry++)
                {
                    HID_Write(GALMEZO5791_Command);
                    Stopwatch timeout = Stopwatch.StartNew();
                    while (timeout.ElapsedMilliseconds < WorkTimeOutTime)
                    {
                        if (GALMEZO5701_CmdReceiveBuf[0] == 0xAA && GALMEZO5701_CmdReceiveBuf[1] == (byte)CommandName.GALMEZO5701_ReadFrame && GALMEZO5701_CmdReceiveBuf.Length >= 6)
                        {
                            // A zero status with a matching six-byte CRC means the device reported
                            // an error, and false is returned without a retry.
                            if (GALMEZO5701_CmdReceiveBuf[2] == 0)
                            {
                                if (GALMEZO5701_CmdReceiveBuf[4] == CalculateCRC(GALMEZO5701_CmdReceiveBuf) >> 8 &&
                                    GALMEZO5701_CmdReceiveBuf[5] == (byte)CalculateCRC(GALMEZO5701_CmdReceiveBuf))
                                {
                                    ClearGALMEZO5701CmdReceiveBuf();
                                    return false;
                                }
                            }
                            else
                            {
                                // Two bytes per channel selected in bits 0 to 3 of selMask: 0x01
                                // gives 2 data bytes, and the checksum then sits in bytes 5 and 6.
                                int dataLen = 0;
                                for (int b = 0; b < 4; b++)
                                {
                                    if ((selMask & (1 << b)) != 0) dataLen++;
                                }
                                dataLen *= 2;

                                int totalDataLen = 3 + dataLen;
                                ushort sum = 0;
                                for (int b = 0; b < totalDataLen; b++) sum += GALMEZO5701_CmdReceiveBuf[b];

                                // The sum over header, status and data must equal this big-endian
                                // checksum before the data is accepted.
                                ushort checksum = (ushort)((GALMEZO5701_CmdReceiveBuf[3 + dataLen] << 8) | GALMEZO5701_CmdReceiveBuf[4 + dataLen]);
                                if (sum == checksum)
                                {
                                    data = new byte[dataLen];
                                    Array.Copy(GALMEZO5701_CmdReceiveBuf, 3, data, 0, dataLen);
                                    ClearGALMEZO5701CmdReceiveBuf();
                                    return true;
                                }
                            }
                        }
                    }
                    // The buffer is cleared after each timed-out attempt so the resend waits for a
                    // new reply.
                    ClearGALMEZO5701CmdReceiveBuf();
                }
                return false;
            }
            catch { return false; }
        }
    }
}
