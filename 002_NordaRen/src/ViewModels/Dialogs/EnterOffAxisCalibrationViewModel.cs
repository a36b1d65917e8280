/*
 * Runs the off-axis calibration dialog on the shared GALMEZO5791Context. A single button toggles
 * between starting and stopping. Its caption string doubles as the state flag, so
 * CalibrationBegin, CanCloseDialog and the image choice all branch on its exact text. Starting
 * resets MainWindowViewModel.ReadChipIDResetEvent and launches a background loop that polls the
 * chip status register until it reads Idle, then closes the dialog with OK. The event is set again
 * when the loop ends, when start fails, on a manual stop, and when the user confirms closing
 * mid-calibration.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NordaRen.ViewModels.Dialogs
{
    internal class EnterOffAxisCalibrationViewModel : BindableBase, IDialogAware
    {
        //离轴校准相关参数
        private GALMEZO5791Context _galmezo5791Context;
        /// <summary>
        /// Replaced on every successful start. It is cancelled by the stop branch and by
        /// CanCloseDialog to end the polling loop at its next check.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Created signalled, so WaitOne in the polling loop passes straight through unless the
        /// event is reset.
        /// </summary>
        private ManualResetEvent resetEvent;
        /// <summary>
        /// Written by ReadRegister in the polling loop and compared with Chip_Status.Idle.
        /// </summary>
        private UInt16 _chipStatus;

        public DelegateCommand CalibrationBeginCommand { get; init; }
        /// <summary>
        /// Shown until CalibrateBtnName is first set; from then on the caption setter picks the
        /// image.
        /// </summary>
        private string _imagePath = @"pack://application:,,,/Resources/Chartridge046_small.jpg";
        public string ImagePath
        {
            get{ return _imagePath; }
            set
            {
                SetProperty(ref _imagePath, value);
            }
        }

        private string _calibrateBtnName = "开始校准";
        public string CalibrateBtnName
        {
            get 
            { 
                return _calibrateBtnName; 
            }
            set 
            {
                SetProperty(ref _calibrateBtnName, value);
                // The start caption means not calibrating and selects the introduction image. Any
                // other caption selects the image that guides the user to turn the wheel.
                if (_calibrateBtnName=="开始校准")
                {
                    ImagePath =  @"pack://application:,,,/Resources/离轴校准介绍的图片.jpg";
                }
                else
                {
                    ImagePath = @"pack://application:,,,/Resources/引导用户转动滚轮的图片.jpg";
                }    
                
            }
        }

        public string Title => "GALMEZO5791_离轴校准界面";

        public event Action<IDialogResult> RequestClose;

        private readonly IEventAggregator eventAggregator;
        public EnterOffAxisCalibrationViewModel(IEventAggregator eventAggregator)
        {
            _galmezo5791Context = GALMEZO5791Context.GetInstance();
            this.eventAggregator = eventAggregator;
            CalibrationBeginCommand = new DelegateCommand(CalibrationBegin);

        }

        private void CalibrationBegin()
        {
            // CalibrateStart must succeed before the caption flips, the status text is published
            // and polling begins. If it fails, the event reset just above is set again and a
            // message is shown.
            if (CalibrateBtnName == "开始校准")
            {
                //启动读取状态点状态线程时复位，以便阻断读取线程，直到本次校准完成
                MainWindowViewModel.ReadChipIDResetEvent.Reset();
                //进入离轴校准状态
                if (_galmezo5791Context.CalibrateStart())
                {
                    //刷新按钮内容，指示为退出校准状态
                    CalibrateBtnName = "停止校准";
                    //更新状态点
                    eventAggregator.GetEvent<TransChipStatusDataEvent>().Publish(new ChipStatusDataEventArgs()
                    {
                        Data = "软件正在离轴校准，无法识别芯片，退出或校准完成后即可识别",
                        Source = "EnterOffAxisCalibrationView"
                    });

                    //初始化异步状态量
                    tokenSource = new CancellationTokenSource();
                    resetEvent = new ManualResetEvent(true);

                    // Captured on the calling UI thread so the pool thread can post RequestClose
                    // back onto it.
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    //启动异步线程，查询离轴校准状态
                    Task.Run(async () =>
                    {
                        // Makes about one pass per millisecond. The loop exits on cancellation or
                        // once the status register reads Idle, and in either case the event is set
                        // after the loop.
                        while (!tokenSource.Token.IsCancellationRequested)
                        {
                            //线程休眠，方便退出
                            resetEvent.WaitOne();
                            //读取芯片状态，判断芯片是否退出校准状态
                            //退出校准状态
                            if (_galmezo5791Context.ReadRegister((byte)Register_ADD.Status_ADD, ref _chipStatus) && _chipStatus == (ushort)Chip_Status.Idle)
                            {
                                //刷新按钮
                                CalibrateBtnName = "开始校准";

                                //提示，软件即将退出界面
                                MessageBox.Show("校准完成,即将退出当前界面！！", "提示");

                                //退出当前界面
                                await dispatcher.BeginInvoke(() =>
                                {
                                    // Runs through the captured dispatcher rather than on the pool
                                    // thread that saw Idle.
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                                });
                                //退出循环
                                break;
                            }

                            //1ms延时
                            await Task.Delay(1);
                        }
                        
                        //退出校准状态时释放通讯权利
                        //这里不需要放弃状态点读取的线程，退出时，上层主窗口关闭时会自动调用的主窗口清理函数开启线程
                        MainWindowViewModel.ReadChipIDResetEvent.Set();
                    }, tokenSource.Token);
                }
                else
                {
                    MainWindowViewModel.ReadChipIDResetEvent.Set();
                    MessageBox.Show("芯片未进入到校准状态，请确认芯片是否正常连接", "提示");
                }
            }
            else
            {
                //刷新按钮内容，指示为退出校准状态
                CalibrateBtnName = "开始校准";
                //校准退出时，取消异步查询离轴校准状态
                tokenSource.Cancel();


                //退出离轴校准状态
                if (!_galmezo5791Context.CalibrateStop())
                {
                    MessageBox.Show("芯片未能回到到空闲状态，请确认芯片是否正常连接", "提示");
                }

                // Set whether or not CalibrateStop succeeded, so ReadChipIDResetEvent is set again
                // after every manual stop.
                MainWindowViewModel.ReadChipIDResetEvent.Set();
            }
        }   

        /// <summary>
        /// Only a close during calibration (the stop caption) asks for confirmation. Cancel keeps
        /// the dialog open. OK runs the same cancellation, CalibrateStop and event set as the stop
        /// button, then allows the close.
        /// </summary>
        public bool CanCloseDialog()
        {
            if (CalibrateBtnName == "停止校准")
            {
                var result = MessageBox.Show("当前正在离轴校准，离开将自动退出校准，是否离开", "提示", MessageBoxButton.OKCancel);
                if (result != MessageBoxResult.OK) return false;
                else
                {
                    tokenSource.Cancel();
                    _galmezo5791Context.CalibrateStop();
                    //退出校准状态时释放通讯权利
                    //这里不需要放弃状态点读取的线程，退出时，上层主窗口关闭时会自动调用的主窗口清理函数开启线程
                    MainWindowViewModel.ReadChipIDResetEvent.Set();
                    return true;
                }
                   
            }
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
           
        }

        /// <summary>
        /// Reacts to string events from the USB or UART mode. The calibration-complete text resets
        /// the caption, shows a notice and closes with OK; other sources and texts are ignored.
        /// </summary>
        private void CalibrationComplete(StringDataEventArgs args)
        {
            switch (args.Source)
            {
                case "GALMEZO5791USBMode":
                case "GALMEZO5791UARTMode":
                    //离轴校准完成时，自动退出此界面
                    if (args.Data == "离轴校准完成")
                    {
                        //刷新按钮
                        CalibrateBtnName = "开始校准";
                        //提示，软件即将退出界面
                        MessageBox.Show("校准完成,即将退出当前界面！！", "提示");
                        //退出当前界面
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                    }
                    break;

                default: break;
            }
        }
    }
}
