using System.IO.Ports;

namespace NordaRen.Services
{
    /// <summary>
    /// 全局共享的串口
    /// </summary>
    public static class SerialPortService
    {
        private static SerialPort _serialPort;
        //检验线程锁
        private static readonly object _lock = new object();

        /// <summary>
        /// 获取唯一的串口实例
        /// </summary>
        public static SerialPort GetSerialPortInstance()
        {
            // This is double-checked locking: the outer check skips the lock once the port exists,
            // and the inner check stops two racing threads from creating two ports.
            if (_serialPort == null)
            {
                lock (_lock)
                {
                    if (_serialPort == null)
                    {
                        _serialPort = new SerialPort();
                    }
                }
            }
            return _serialPort;
        }
    }
}
