/*
 * Wraps one HID interface of a USB device chosen by vendor and product ID. Connect scans the
 * matching interfaces and opens the first whose report descriptor has a usage on the chip's usage
 * page. StartReading then runs a background thread that raises DataReceived for each input report
 * with the report ID byte removed, and Write pads output up to the report length. One volatile
 * flag tracks the connection: Connect sets it, and a failed read, a failed non-timeout write or
 * Dispose clears it, which also ends the read loop. Connect must succeed before StartReading or
 * Write.
 */
using HidSharp;

namespace NordaRen.Chip
{
    /// <summary>
    /// USB HID数据接收参数
    /// </summary>
    public class UsbDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// 输入报告数据（不含报告ID）
        /// </summary>
        public byte[] Data { get; }

        public UsbDataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// 基于HidSharp的USB HID设备
    /// </summary>
    public class UsbHidDevice : IDisposable
    {
        private readonly ushort _vid;
        private readonly ushort _pid;
        private HidDevice _device;
        private HidStream _stream;
        private Thread _readThread;
        /// <summary>
        /// This is volatile because the read thread polls it while other threads clear it in Write
        /// or Dispose.
        /// </summary>
        private volatile bool _isConnected;

        /// <summary>
        /// 收到输入报告
        /// </summary>
        public event EventHandler<UsbDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _isConnected;

        public UsbHidDevice(ushort vid, ushort pid)
        {
            _vid = vid;
            _pid = pid;
        }

        /// <summary>
        /// 打开用法页为GALMEZO5791.UsagePage的HID接口
        /// </summary>
        public bool Connect(int readTimeout, int writeTimeout)
        {
            foreach (var device in DeviceList.Local.GetHidDevices(_vid, _pid))
            {
                try
                {
                    // A usage is a 32-bit value with the usage page in its upper 16 bits, so
                    // shifting right by 16 leaves only the page for the comparison.
                    bool usagePageMatch = device.GetReportDescriptor().DeviceItems
                        .SelectMany(item => item.Usages.GetAllValues())
                        .Any(usage => (usage >> 16) == GALMEZO5791StateMachine.GALMEZO5791.UsagePage);
                    if (!usagePageMatch || !device.TryOpen(out HidStream stream))
                    {
                        continue;
                    }
                    // The timeouts are in milliseconds, and a read that times out is retried by
                    // ReadLoop instead of being taken as a lost device.
                    stream.ReadTimeout = readTimeout;
                    stream.WriteTimeout = writeTimeout;
                    _device = device;
                    _stream = stream;
                    _isConnected = true;
                    return true;
                }
                catch
                {
                    // 该接口无法读取描述符或打开，尝试下一个
                }
            }
            return false;
        }

        /// <summary>
        /// 后台线程读取输入报告
        /// </summary>
        public void StartReading()
        {
            // This stops reading from starting before Connect and stops a second thread from
            // starting while one is running.
            if (!_isConnected || _readThread != null)
            {
                return;
            }
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "UsbHidRead" };
            _readThread.Start();
        }

        private void ReadLoop()
        {
            // The buffer is sized to the largest input report, which includes the leading report
            // ID byte.
            var buffer = new byte[_device.GetMaxInputReportLength()];
            while (_isConnected)
            {
                try
                {
                    int count = _stream.Read(buffer, 0, buffer.Length);
                    // Byte 0 is the report ID, so a read of 1 byte or less has no payload; a read
                    // of count 65 yields 64 data bytes, from buffer[1] to buffer[64].
                    if (count > 1)
                    {
                        // A new array is built for each report, so handlers may keep it while the
                        // loop reuses the buffer; handlers run on this read thread, not the UI
                        // thread.
                        DataReceived?.Invoke(this, new UsbDataReceivedEventArgs(buffer.Skip(1).Take(count - 1).ToArray()));
                    }
                }
                catch (TimeoutException)
                {
                    // 读取超时，继续等待
                }
                catch
                {
                    // 设备丢失
                    _isConnected = false;
                }
            }
            // Clearing the field lets StartReading start a new thread after a later Connect.
            _readThread = null;
        }

        /// <summary>
        /// 写输出报告，补齐到输出报告长度
        /// </summary>
        public void Write(byte[] bytes)
        {
            // The report is zero-padded to the device's output report length, and longer input is
            // sent at its own length; HidSharp takes the first byte as the report ID, so the
            // caller supplies it.
            var report = new byte[Math.Max(_device.GetMaxOutputReportLength(), bytes.Length)];
            Array.Copy(bytes, report, bytes.Length);
            try
            {
                _stream.Write(report);
            }
            catch (Exception e) when (e is not TimeoutException)
            {
                // A timeout skips this branch and propagates with the flag still set; any other
                // failure marks the device lost before it is rethrown.
                _isConnected = false;
                throw;
            }
        }

        public void Dispose()
        {
            // Clearing the flag first makes ReadLoop stop after its current read.
            _isConnected = false;
            _stream?.Dispose();
            _stream = null;
        }
    }
}
