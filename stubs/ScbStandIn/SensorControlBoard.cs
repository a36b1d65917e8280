// Stand-in for the Sensor Control Board (SCB) and the chips behind it (GALMEZO5791), as the UART mode reaches them:
// a pseudo-terminal pair whose slave the app opens as its serial port; every answer is computed from the request and the board's state.
using System.Runtime.InteropServices;

namespace ScbStandIn
{
    /// <summary>
    /// 传感器控制板替身：从伪终端主端读指令帧，按寄存器与Flash状态计算并回复64字节帧
    /// </summary>
    public sealed class SensorControlBoard : IDisposable
    {
        /// <summary>
        /// 每包烧写数据长度（与模式的SendLength一致）
        /// </summary>
        private const int PacketLength = 56;
        /// <summary>
        /// RegisterStruct各字段依次对应的寄存器地址（Register_ADD）
        /// </summary>
        private static readonly int[] SaveAddresses = { 3, 4, 6, 7, 32, 33, 34, 35, 36, 37, 38 };

        private readonly int _master, _slave;
        private readonly Thread _thread;
        private readonly Lock _writeLock = new();
        private volatile bool _stop;
        /// <summary>
        /// GALMEZO5791寄存器：2状态，41/42磁场，63芯片类型，64/65固件版本
        /// </summary>
        private readonly ushort[] _registers = new ushort[66];
        private readonly byte[] _scbFlash = new byte[0x4000], _chipFlash = new byte[0x4000];
        /// <summary>
        /// SCB是否处于bootloader（0x75进入，0x74退出）
        /// </summary>
        private bool _scbIap;
        /// <summary>
        /// 芯片VDD1是否断开（0x12断开，0x10接上）；断电的芯片不应答
        /// </summary>
        private bool _chipUnpowered;

        /// <summary>
        /// 伪终端从端路径，作为程序的串口名
        /// </summary>
        public string PortName { get; }

        public SensorControlBoard()
        {
            _registers[63] = 3;
            _registers[64] = 0x0102;
            _registers[65] = 0x0100;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("无法打开伪终端");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            var termios = new byte[256];
            tcgetattr(_master, termios);
            cfmakeraw(termios);
            tcsetattr(_master, 0, termios);
            _slave = open(PortName, O_RDWR | O_NOCTTY);     // 自己保持从端打开，串口关闭期间主端不会读到EIO
            _thread = new Thread(Run) { IsBackground = true, Name = "ScbStandIn" };
            _thread.Start();
        }

        /// <summary>
        /// 把磁铁放到芯片上方：X/Y磁场（寄存器41/42）
        /// </summary>
        public void SetMagneticField(short x, short y)
        {
            _registers[41] = (ushort)x;
            _registers[42] = (ushort)y;
        }

        /// <summary>
        /// 离轴校准转完：状态寄存器回到0
        /// </summary>
        public void FinishCalibration() => _registers[2] &= 0xFFE0;

        /// <summary>
        /// 输出模式下芯片推送的间隔数据帧
        /// </summary>
        public void SendInterval(sbyte value) => Reply([0xAB, 0, 0, (byte)value]);

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            close(_slave);
            close(_master);
        }

        /// <summary>
        /// 接收线程：按指令字节定长拆帧并应答
        /// </summary>
        private void Run()
        {
            var pending = new List<byte>();
            var buffer = new byte[256];
            var fds = new[] { new PollFd { Fd = _master, Events = POLLIN } };
            while (!_stop)
            {
                if (poll(fds, 1, 50) <= 0)
                {
                    continue;
                }
                int count = (int)read(_master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                pending.AddRange(buffer.Take(count));
                while (pending.Count > 0 && pending.Count >= FrameLength(pending))
                {
                    byte[] frame = pending.Take(FrameLength(pending)).ToArray();
                    pending.RemoveRange(0, frame.Length);
                    Answer(frame);
                }
            }
        }

        private static int FrameLength(List<byte> p) => p[0] switch
        {
            0x70 or 0x72 or 0x73 or 0x74 => 6,
            0x71 => p.Count < 3 ? int.MaxValue : 5 + p[2],
            >= 0x90 and <= 0x93 => 64,
            _ => 25
        };

        /// <summary>
        /// 校验指令帧，改变状态并应答；校验不符或芯片断电时不应答
        /// </summary>
        private void Answer(byte[] f)
        {
            int at = f[0] == 0x15 ? 23 : f.Length == 64 ? 62 : f[0] == 0x71 ? f.Length - 2 : 4;
            if (Sum(f, f.Length == 64 ? 6 : at) != (f[at] << 8 | f[at + 1]))
            {
                return;
            }
            byte c = f[0], p = f[1];
            if (c is 0x10 or 0x12 && p == 1)
            {
                _chipUnpowered = c == 0x12;
            }
            if (_chipUnpowered && c is 0x15 or (>= 0x55 and <= 0x5E) or (>= 0x90 and <= 0x93))
            {
                return;
            }
            switch (c)
            {
                case 0x55:
                    bool ok = p < _registers.Length;
                    if (ok)
                    {
                        _registers[p] = (ushort)(f[2] << 8 | f[3]);
                    }
                    Reply([0xAA, (byte)(ok ? 1 : 0), p, 0]);
                    break;
                case 0x56 when p < _registers.Length:
                    Reply([0xAA, p, .. Word(p)]);
                    break;
                case 0x5E:
                    Reply([0xAA, 0x29, .. Word(41), .. Word(42)]);
                    break;
                case 0x14:
                    Reply([0xAA, 0x14, .. Word(64), .. Word(65)]);
                    break;
                case 0x15:
                    for (int i = 0; i < SaveAddresses.Length; i++)
                    {
                        _registers[SaveAddresses[i]] = (ushort)(f[1 + 2 * i] << 8 | f[2 + 2 * i]);
                    }
                    Reply([0xAA, 0x15, 1, 0]);
                    break;
                case 0x57 or 0x58 or 0x5A or 0x5B or 0x5C or 0x5D:
                    // 校准4、输出2、烧写1，其余回到0
                    _registers[2] = (ushort)(_registers[2] & 0xFFE0 | c switch { 0x57 => 0x04, 0x5A => 0x02, 0x5D => 0x01, _ => 0 });
                    Reply([c, 1, .. Word(2)]);
                    break;
                case 0x90:
                    Array.Fill(_chipFlash, (byte)0xFF);
                    Reply([c, 1], 62);
                    break;
                case 0x91:
                    Array.Copy(f, 4, _chipFlash, f[2] * PacketLength, f[3]);
                    Reply([c, 1, f[2], f[3]], 62);
                    break;
                case 0x92:
                    Reply([c, 1], 62);
                    break;
                case 0x93:
                    _registers[2] &= 0xFFE0;        // 芯片退出烧写，无应答
                    break;
                case 0x75:
                    _scbIap = true;                 // 跳转bootloader，无应答
                    break;
                case 0x70 or 0x73 or 0x74 when _scbIap:
                    if (c == 0x70)
                    {
                        Array.Fill(_scbFlash, (byte)0xFF);
                    }
                    _scbIap = c != 0x74;
                    Reply([c, 0, 1, 0]);
                    break;
                case 0x71 or 0x72 when _scbIap:
                    int n = f[c == 0x71 ? 2 : 3];
                    if (c == 0x71)
                    {
                        Array.Copy(f, 3, _scbFlash, p * PacketLength, n);
                    }
                    Reply([c, p, (byte)n, .. _scbFlash.AsSpan(p * PacketLength, n)]);     // 应答读回的Flash内容
                    break;
            }
        }

        private byte[] Word(int address) => [(byte)(_registers[address] >> 8), (byte)_registers[address]];

        private static ushort Sum(byte[] bytes, int count) => (ushort)bytes.Take(count).Sum(b => b);

        /// <summary>
        /// 一次write发出64字节应答：帧头之后（或at处）为帧头字节和
        /// </summary>
        private void Reply(byte[] head, int at = 0)
        {
            var frame = new byte[64];
            head.CopyTo(frame, 0);
            at = at == 0 ? head.Length : at;
            ushort sum = Sum(head, head.Length);
            frame[at] = (byte)(sum >> 8);
            frame[at + 1] = (byte)sum;
            lock (_writeLock)
            {
                write(_master, frame, frame.Length);
            }
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events, REvents;
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
