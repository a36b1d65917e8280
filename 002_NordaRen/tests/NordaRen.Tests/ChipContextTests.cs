/*
 * Drives the singleton GALMEZO5791Context over the shared serial-port singleton against a
 * SensorControlBoard, covering registers, field and version reads, status changes, IAP firmware
 * transfer, signed interval events, polling contention and missing hardware. xunit builds a new
 * instance per test. The constructor points the port at that test's board and installs a UART mode
 * bound to that test's EventAggregator. Dispose disconnects the context, closes the port and
 * disposes the board, so every test starts from a fresh board.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common;
using NordaRen.Events;
using NordaRen.Services;
using Prism.Events;
using ScbStandIn;
using Xunit;

namespace NordaRen.Tests
{
    /// <summary>
    /// 经GALMEZO5791Context与串口模式驱动SCB替身；共用串口单例，故全部放在这一个类中串行执行
    /// </summary>
    public class ChipContextTests : IDisposable
    {
        private readonly SensorControlBoard board = new SensorControlBoard();
        private readonly EventAggregator events = new EventAggregator();
        /// <summary>
        /// The same context object serves every test, so each test's constructor and Dispose must
        /// reset its port and mode.
        /// </summary>
        private readonly GALMEZO5791Context context = GALMEZO5791Context.GetInstance();

        static ChipContextTests()
        {
            // 串口模式同步等待应答，而应答由线程池线程上的DataReceived读入；xunit的测试方法本身占着线程池线程，
            // 双核机器上线程池最少只有两个线程，不调高时应答会迟到数百毫秒
            ThreadPool.SetMinThreads(16, 16);
        }

        public ChipContextTests()
        {
            // 与LoginViewModel相同的串口模式接入
            SerialPortService.GetSerialPortInstance().PortName = board.PortName;
            SerialPortService.GetSerialPortInstance().BaudRate = 921600;
            // The mode is built on this instance's EventAggregator, so events it publishes reach
            // the subscriptions made in the progress and interval tests.
            context.ChangeCommunicationMode(new GALMEZO5791UARTMode(events));
        }

        public void Dispose()
        {
            // The context disconnects before the port closes and the board goes away, leaving
            // nothing in flight on a vanished port.
            context.DisConnected();
            SerialPortService.GetSerialPortInstance().Close();
            board.Dispose();
        }

        private ushort Read(Register_ADD address)
        {
            ushort data = 0;
            // Asserting inside the helper makes a failed read fail the test rather than silently
            // returning 0.
            Assert.True(context.ReadRegister((byte)address, ref data));
            return data;
        }

        [Fact]
        public void RegisterWrittenIsReadBack()
        {
            Assert.True(context.WriteRegister((byte)Register_ADD.Config_ADD, 0xC35A));
            Assert.Equal(0xC35A, Read(Register_ADD.Config_ADD));
            // Besides the write/read round trip, the chip-type register must report GALMEZO5791.
            Assert.Equal((ushort)Chip_Type.GALMEZO5791, Read(Register_ADD.Chip_Type_ADD));
        }

        [Fact]
        public void MagneticFieldAndFirmwareVersionAreParsed()
        {
            board.SetMagneticField(-1200, 345);
            ushort x = 0, y = 0, version1 = 0, version2 = 0;

            Assert.True(context.GetMagneticField(ref x, ref y));
            // Values arrive as ushort, and casting to short restores the sign: -1200 travels as
            // 64336 (65536 - 1200) and reads back as -1200.
            Assert.Equal((-1200, 345), ((short)x, (short)y));
            Assert.True(context.GetFirmwareVersion(ref version1, ref version2));
            // The parsed version pair must match the two firmware-version registers read directly.
            Assert.Equal((Read(Register_ADD.FW_Ver_H_ADD), Read(Register_ADD.FW_Ver_L_ADD)), (version1, version2));
        }

        [Fact]
        public void CalibrationAndOutputChangeChipStatus()
        {
            Assert.True(context.CalibrateStart());
            Assert.Equal((ushort)Chip_Status.AxisCalibrating, Read(Register_ADD.Status_ADD));
            // Finishing calibration on the board clears the status register to 0. Calibration is
            // then started again so CalibrateStop has something to stop.
            board.FinishCalibration();
            Assert.Equal(0, Read(Register_ADD.Status_ADD));
            Assert.True(context.CalibrateStart());
            Assert.True(context.CalibrateStop());
            Assert.True(context.OutputEnable());
            Assert.Equal((ushort)Chip_Status.Outputting, Read(Register_ADD.Status_ADD));
            Assert.True(context.OutputDisable());
        }

        [Fact]
        public void StopCommandsFailWhenTheChipDoesNotAnswer()
        {
            // 芯片VDD1断电后不应答：读不到状态寄存器时不能报告已退出
            context.DisconnectVDD(VDD_Index.VDD1_Index);
            Assert.False(context.CalibrateStop());
            Assert.False(context.OutputDisable());
            Assert.False(context.OffsetAlignStop());
            // Restoring VDD1 at 3V3 lets the chip answer again, so the same stop command now
            // succeeds.
            context.ConnectVDD(VDD_Index.VDD1_Index, Power_Index.Power3V3);
            Assert.True(context.OffsetAlignStop());
        }

        [Fact]
        public void PowerCommandThrowsWhenTheBoardIsUnplugged()
        {
            // 串口仍开着而板子已拔下：写入异常须传给调用方（产测的芯片重置步骤据此判失败），不能当作已断电
            var unplugged = new SensorControlBoard();
            // The shared port is closed and renamed to the second board. ConnectVDD then runs
            // against it while it is present, and the board is disposed while the port stays open.
            SerialPortService.GetSerialPortInstance().Close();
            SerialPortService.GetSerialPortInstance().PortName = unplugged.PortName;
            context.ConnectVDD(VDD_Index.VDD1_Index, Power_Index.Power3V3);
            unplugged.Dispose();
            Assert.ThrowsAny<Exception>(() => context.DisconnectVDD(VDD_Index.VDD1_Index));
        }

        [Fact]
        public void SavedParametersAreReadBack()
        {
            // Each of the four fields is checked against its own register after the save.
            var registers = new RegisterStruct { reg_config = 0x1234, reg_config4 = 0x0003, reg_cal_status = 0x0001, reg_SecondYOffset = 0xFF10 };

            Assert.True(context.RegisterParaSave(registers));
            Assert.Equal(0x1234, Read(Register_ADD.Config_ADD));
            Assert.Equal(0x0003, Read(Register_ADD.Config4_ADD));
            Assert.Equal(0x0001, Read(Register_ADD.CalStatus_ADD));
            Assert.Equal(0xFF10, Read(Register_ADD.SecondYOffset_ADD));
        }

        [Fact]
        public void ScbFirmwareIsWrittenAndCheckedAsTheUpdateDialogRunsIt()
        {
            // 300 bytes where each is i*7 truncated to a byte; for example, i = 40 gives 280,
            // stored as 24.
            byte[] firmware = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            double progress = 0;
            events.GetEvent<TransProgressDataEvent>().Subscribe(e => progress = e.Data);

            // Enter, start, write, end and check are called in this order, as the update dialog
            // does. The progress event must end at 100.
            Assert.Equal(IAP_Status.OK, context.SCB_Enter_IAP());
            Assert.Equal(IAP_Status.OK, context.SCB_IAP_Start());
            Assert.Equal(IAP_Status.OK, context.SCB_IAP_Write(firmware));
            Assert.Equal(IAP_Status.OK, context.SCB_IAP_End());
            Assert.Equal(IAP_Status.OK, context.SCB_IAP_Check(firmware));
            Assert.Equal(100, progress);
            // Flipping one byte after a successful check must make the same check report
            // CHECK_ERROR, and leaving IAP still succeeds.
            firmware[123] ^= 0xFF;
            Assert.Equal(IAP_Status.CHECK_ERROR, context.SCB_IAP_Check(firmware));
            Assert.Equal(IAP_Status.OK, context.SCB_Quit_IAP());
        }

        [Fact]
        public async Task IntervalFrameReachesSubscribersSigned()
        {
            // TrySetResult keeps only the first interval event, so extra frames cannot throw.
            var received = new TaskCompletionSource<IntDataEventArgs>();
            events.GetEvent<TransIntDataEvent>().Subscribe(e => received.TrySetResult(e));

            Assert.True(context.OutputEnable());
            board.SendInterval(-5);

            // Racing against a 2-second delay bounds the wait. Assert.Same fails if the delay
            // finishes first.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(2000)));
            Assert.Equal(-5, (await received.Task).Data);
        }

        [Fact]
        public async Task WritesBetweenResetAndSetDoNotCollideWithPolling()
        {
            // 与MainWindowViewModel.PollChip相同的一轮轮询，写入方式同RegisterInfo：Reset、WriteRegister、Set
            var gate = new ChipPollGate(true);
            int passes = 0;
            var stop = new CancellationTokenSource();
            // LongRunning asks for a dedicated thread, so the polling loop does not hold one of
            // the thread-pool threads that serial replies depend on.
            var poll = Task.Factory.StartNew(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    gate.WaitOne();
                    ushort chipType = 0, x = 0, y = 0;
                    // One pass reads the chip type and the magnetic field. The assertion runs
                    // inside RunPass, and passes counts only the passes it reports as run.
                    if (gate.RunPass(() => Assert.True(context.ReadRegister((byte)Register_ADD.Chip_Type_ADD, ref chipType) && context.GetMagneticField(ref x, ref y))))
                    {
                        passes++;
                    }
                    Thread.Sleep(10);
                }
            }, TaskCreationOptions.LongRunning);

            // A fixed seed makes the random pauses between writes repeatable across runs.
            var random = new Random(5791);
            for (ushort i = 0; i < 15; i++)
            {
                Thread.Sleep(random.Next(60));
                gate.Reset();
                Assert.True(context.WriteRegister((byte)Register_ADD.Config_ADD, i));
                gate.Set();
            }
            // Cancelling and then awaiting the poll task ends the loop and rethrows any assertion
            // failure raised inside it.
            stop.Cancel();
            await poll;
            Assert.True(passes > 0);
            // The loop wrote 0 through 14, so the last value written, 14, must be what remains.
            Assert.Equal(14, Read(Register_ADD.Config_ADD));
        }

        [Fact]
        public void WriteFailsWithoutBoard()
        {
            SerialPortService.GetSerialPortInstance().PortName = "/dev/nordaren-no-such-port";
            // With no such port, the write reports false instead of throwing.
            Assert.False(context.WriteRegister((byte)Register_ADD.Config_ADD, 1));

            context.DisConnected();
            // After disconnecting, a USB mode with no device attached must also fail the write.
            context.ChangeCommunicationMode(new GALMEZO5791USBMode(events));
            Assert.False(context.WriteRegister((byte)Register_ADD.Config_ADD, 1));
        }
    }
}
