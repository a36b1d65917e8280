/*
 * Drives the main window: it builds the menu from the user's permissions, navigates the main
 * region, keeps a register list loaded from a JSON file, and runs a background loop that reads the
 * GALMEZO5791 chip type, status and magnetic field every half second. The static
 * ReadChipIDResetEvent gate is the shared state between these parts. ReadAllRegisters,
 * WriteConfigField, Initial, Logout and ProductionTestViewModel call Reset before they talk to the
 * chip, and most of them call Set afterwards, so the poll loop does not mix its reads into their
 * communication. Configuration views publish TransUshortDataEvent values, which ConfigFields maps
 * to one register bit field that is then written to the chip. After each login Initial starts the
 * poll loop once, then either re-enables GALMEZO5701 or reads all registers.
 */
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common;
using NordaRen.Common.Models;
using NordaRen.Events;
using NordaRen.RegionManager;
using NordaRen.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows;

namespace NordaRen.ViewModels
{
    /// <summary>
    /// 主窗口视图模型：菜单导航、芯片状态轮询、寄存器列表
    /// </summary>
    internal class MainWindowViewModel : BindableBase, IConfigureService, IinitialService
    {
        /// <summary>
        /// 芯片状态轮询的放行信号：Reset等进行中的一轮轮询结束后阻断轮询以独占芯片，Set恢复
        /// </summary>
        public static ChipPollGate ReadChipIDResetEvent = new ChipPollGate(true);

        /// <summary>
        /// 配置界面发布来源对应的寄存器字段（地址，位偏移）
        /// </summary>
        private static readonly Dictionary<string, (byte Address, byte BitBias)> ConfigFields = new Dictionary<string, (byte, byte)>
        {
            { "SelectPlaneView", ((byte)Register_ADD.Config_ADD, 14) }, { "SetOnOffAxisView", ((byte)Register_ADD.Config_ADD, 9) }, { "RotationDirectionView", ((byte)Register_ADD.Config_ADD, 7) },
            { "IntervalOutMethodView", ((byte)Register_ADD.Config_ADD, 8) }, { "VirtualABView", ((byte)Register_ADD.Config_ADD, 10) }, { "SetToothNumberView", ((byte)Register_ADD.Config_ADD, 0) },
            { "WakeUpThresholdView", ((byte)Register_ADD.Config_ADD, 11) }, { "SetEnterSleepTimeView", ((byte)Register_ADD.Config2_ADD, 0) }, { "EnableSleepView", ((byte)Register_ADD.Config2_ADD, 7) },
            { "SetSleepSampleTimeView", ((byte)Register_ADD.Config2_ADD, 8) }, { "SetDeathRangeView", ((byte)Register_ADD.Config2_ADD, 14) }, { "SetWorkSampleFrequencyView", ((byte)Register_ADD.Config3_ADD, 0) },
            { "SetFilterTimeView", ((byte)Register_ADD.Config3_ADD, 2) }, { "SetHighSpeedJudgeView", ((byte)Register_ADD.Config3_ADD, 10) }, { "FilterEnableView", ((byte)Register_ADD.Config4_ADD, 0) },
            { "WakeUpABDelayView", ((byte)Register_ADD.Config4_ADD, 1) }
        };

        /// <summary>
        /// 全部菜单（按权限过滤后显示）
        /// </summary>
        private static readonly MenuBar[] AllMenuBars =
        {
            new MenuBar { Title = "寄存器", NameSpace = "RegisterView" },
            new MenuBar { Title = "功能配置", NameSpace = "ConfigView" },
            new MenuBar { Title = "GALMEZO5791 产测", NameSpace = "ProductionTestView" },
            new MenuBar { Title = "GALMEZO5701 筛选", NameSpace = "GALMEZO5701ScreeningView" },
            new MenuBar { Title = "GALMEZO5701 角度误差对比", NameSpace = "GALMEZO5701AngleErrorView" }
        };

        private readonly IRegionManager regionManager;
        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        private readonly IUserService userService;
        private readonly GALMEZO5791Context _galmezo5791Context;
        /// <summary>
        /// Set once by Initial and never cleared, so repeated logins never start a second poll
        /// loop.
        /// </summary>
        private bool _isPolling;
        /// <summary>
        /// NameSpace of the last page passed to Navigate, or null before the first navigation.
        /// Initial uses it to pick the GALMEZO5701 path, and Logout uses it to check the new role's
        /// permission.
        /// </summary>
        private string _currentView;

        private bool _isGALMEZO5791Connected;
        private string _galmezo5791Status = "未连接";
        private ushort _planeMagneticField;
        private short _xMagneticField;
        private short _yMagneticField;
        private double _calculatedPlaneMagneticField;
        private string _currentUserRole;

        /// <summary>
        /// No menus are added here: MenuBars stays empty until userService raises UserRoleChanged.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager, IDialogService dialogService, IEventAggregator eventAggregator, IUserService userService)
        {
            this.regionManager = regionManager;
            this.dialogService = dialogService;
            this.eventAggregator = eventAggregator;
            this.userService = userService;
            _galmezo5791Context = GALMEZO5791Context.GetInstance();

            // The register definitions are read from disk while the object is built, so a missing
            // or malformed JSON file makes the constructor throw.
            RegisterInfos = LoadRegisterInfos();
            NavigateCommand = new DelegateCommand<MenuBar>(Navigate);
            // These permission checks are evaluated again only when UpdateUserRole raises
            // CanExecuteChanged after a role change.
            FirmwareUpdateCommand = new DelegateCommand(ShowFirmwareUpdate, () => userService.HasPermission("FirmwareUpdateView"));
            OffAxisCalibrationCommand = new DelegateCommand(ShowOffAxisCalibration, () => userService.HasPermission("EnterOffAxisCalibrationView"));
            LogoutCommand = new DelegateCommand(Logout);
            // The register sweep runs on the thread pool so that serial reads of every register do
            // not block the UI thread.
            ReadAllRegistersCommand = new DelegateCommand(() => Task.Run(ReadAllRegisters));

            userService.UserRoleChanged += UpdateUserRole;
            // Any publisher can overwrite the status text, but the next successful poll round
            // writes its own text over it.
            eventAggregator.GetEvent<TransChipStatusDataEvent>().Subscribe(args => GALMEZO5791Status = args.Data);
            // The Prism default subscription runs WriteConfigField on the publisher's thread, so
            // the chip write happens on that thread.
            eventAggregator.GetEvent<TransUshortDataEvent>().Subscribe(WriteConfigField);
        }

        #region 属性
        /// <summary>
        /// GALMEZO5791是否已连接
        /// </summary>
        public bool IsGALMEZO5791Connected
        {
            get => _isGALMEZO5791Connected;
            // PollChip sets this and the other chip properties from its background thread.
            // SetProperty raises PropertyChanged only when the value actually changes.
            set => SetProperty(ref _isGALMEZO5791Connected, value);
        }

        /// <summary>
        /// 芯片状态文字
        /// </summary>
        public string GALMEZO5791Status
        {
            get => _galmezo5791Status;
            set => SetProperty(ref _galmezo5791Status, value);
        }

        /// <summary>
        /// 平面磁场强度（寄存器PlaneOrXMag）
        /// </summary>
        public ushort PlaneMagneticField
        {
            get => _planeMagneticField;
            set => SetProperty(ref _planeMagneticField, value);
        }

        /// <summary>
        /// X轴磁场
        /// </summary>
        public short XMagneticField
        {
            get => _xMagneticField;
            set => SetProperty(ref _xMagneticField, value);
        }

        /// <summary>
        /// Y轴磁场
        /// </summary>
        public short YMagneticField
        {
            get => _yMagneticField;
            set => SetProperty(ref _yMagneticField, value);
        }

        /// <summary>
        /// 由X/Y计算的平面磁场强度
        /// </summary>
        public double CalculatedPlaneMagneticField
        {
            get => _calculatedPlaneMagneticField;
            set => SetProperty(ref _calculatedPlaneMagneticField, value);
        }

        /// <summary>
        /// 当前用户角色显示名称
        /// </summary>
        public string CurrentUserRole
        {
            get => _currentUserRole;
            set => SetProperty(ref _currentUserRole, value);
        }

        /// <summary>
        /// 当前角色可见的菜单
        /// </summary>
        public ObservableCollection<MenuBar> MenuBars { get; } = new ObservableCollection<MenuBar>();

        /// <summary>
        /// GALMEZO5791寄存器列表
        /// </summary>
        public ObservableCollection<RegisterInfo> RegisterInfos { get; }

        public DelegateCommand<MenuBar> NavigateCommand { get; }
        public DelegateCommand FirmwareUpdateCommand { get; }
        public DelegateCommand OffAxisCalibrationCommand { get; }
        public DelegateCommand LogoutCommand { get; }
        public DelegateCommand ReadAllRegistersCommand { get; }
        #endregion

        /// <summary>
        /// 启动后导航到第一个菜单页面
        /// </summary>
        public void Configure()
        {
            // If the role has no visible menus, FirstOrDefault yields null and Navigate returns
            // without doing anything.
            Navigate(MenuBars.FirstOrDefault());
        }

        /// <summary>
        /// 每次登录后初始化：启动轮询（仅一次）；GALMEZO5701页面重新使能（轮询保持暂停），其它页面读取全部寄存器后放行轮询
        /// </summary>
        public void Initial()
        {
            // Resetting first keeps a newly started poll loop waiting until ReadAllRegisters calls
            // Set. On the GALMEZO5701 path nothing calls Set here, so polling stays paused.
            ReadChipIDResetEvent.Reset();
            if (!_isPolling)
            {
                _isPolling = true;
                // LongRunning gives the endless loop its own thread instead of holding a
                // thread-pool worker for the life of the process.
                Task.Factory.StartNew(PollChip, TaskCreationOptions.LongRunning);
            }
            Task.Run(() =>
            {
                if (_currentView == "GALMEZO5701ScreeningView" || _currentView == "GALMEZO5701AngleErrorView")
                {
                    // The bool returned by GALMEZO5701_Enable(0) is published as is; true tells
                    // subscribers that GALMEZO5701 is enabled.
                    eventAggregator.GetEvent<SCBModeSyncEvent>().Publish(_galmezo5791Context.GALMEZO5701_Enable(0));
                }
                else
                {
                    ReadAllRegisters();
                }
            });
        }

        /// <summary>
        /// 后台轮询芯片类型、状态与磁场
        /// </summary>
        private void PollChip()
        {
            // The loop has no exit condition and runs for the rest of the process.
            while (true)
            {
                // Blocks here while any other component holds the gate reset.
                ReadChipIDResetEvent.WaitOne();
                try
                {
                    ushort chipType = 0, status = 0, xMag = 0, yMag = 0, planeMag = 0;
                    // Each read's success is tracked on its own, so a single failed read leaves
                    // the matching property at its last value instead of zeroing it.
                    bool connected = false, statusRead = false, magRead = false, planeRead = false;
                    // 只有芯片通信在锁内，属性更新在锁外
                    if (!ReadChipIDResetEvent.RunPass(() =>
                    {
                        // The chip counts as connected only when the type register reads
                        // successfully and holds the GALMEZO5791 identifier. Otherwise the other
                        // three reads are skipped.
                        connected = _galmezo5791Context.ReadRegister((byte)Register_ADD.Chip_Type_ADD, ref chipType)
                            && chipType == (ushort)Chip_Type.GALMEZO5791;
                        if (connected)
                        {
                            statusRead = _galmezo5791Context.ReadRegister((byte)Register_ADD.Status_ADD, ref status);
                            magRead = _galmezo5791Context.GetMagneticField(ref xMag, ref yMag);
                            planeRead = _galmezo5791Context.ReadRegister((byte)Register_ADD.PlaneOrXMag_ADD, ref planeMag);
                        }
                    }))
                    {
                        // When the gate refuses the pass, the round is dropped without touching
                        // any properties. The Sleep below is also skipped, so the loop returns
                        // straight to WaitOne.
                        continue;
                    }
                    // Properties are written after RunPass returns, so property-change handlers
                    // never run while the chip is held.
                    IsGALMEZO5791Connected = connected;
                    if (!IsGALMEZO5791Connected)
                    {
                        GALMEZO5791Status = "未连接";
                    }
                    else
                    {
                        if (statusRead)
                        {
                            GALMEZO5791Status = StatusText((Chip_Status)status);
                        }
                        if (magRead)
                        {
                            XMagneticField = (short)xMag;
                            YMagneticField = (short)yMag;
                            // The raw words are treated as signed values. For example, X = 300 and
                            // Y = -400 give sqrt(90000 + 160000) = 500.00, rounded to two
                            // decimals.
                            CalculatedPlaneMagneticField = Math.Round(Math.Sqrt(XMagneticField * XMagneticField + YMagneticField * YMagneticField), 2);
                        }
                        if (planeRead)
                        {
                            // This is the chip's own plane-field register value, shown next to the
                            // value computed from X and Y.
                            PlaneMagneticField = planeMag;
                        }
                    }
                }
                catch
                {
                    // 通信方式尚未建立或正在切换
                    IsGALMEZO5791Connected = false;
                }
                // The 500 ms pause follows both successful rounds and rounds that threw.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 状态寄存器的标志转换为文字
        /// </summary>
        private static string StatusText(Chip_Status status)
        {
            // Each set flag adds its text in this fixed order, joined with a full-width comma. For
            // example, Outputting plus Sleeping gives "输出中，睡眠中", and no matching flag gives "空闲".
            var names = new List<string>();
            if (status.HasFlag(Chip_Status.Programing)) names.Add("编程中");
            if (status.HasFlag(Chip_Status.Outputting)) names.Add("输出中");
            if (status.HasFlag(Chip_Status.AxisCalibrating)) names.Add("离轴校准中");
            if (status.HasFlag(Chip_Status.Sleeping)) names.Add("睡眠中");
            if (status.HasFlag(Chip_Status.Error_Magnetic)) names.Add("磁场异常");
            if (status.HasFlag(Chip_Status.Non_Magnetic)) names.Add("无磁场");
            return names.Count == 0 ? "空闲" : string.Join("，", names);
        }

        /// <summary>
        /// 读取全部寄存器
        /// </summary>
        private void ReadAllRegisters()
        {
            // The gate is held for the whole sweep so poll reads cannot interleave. The Set at the
            // end also reopens the gate that Initial or Logout left reset.
            ReadChipIDResetEvent.Reset();
            foreach (var registerInfo in RegisterInfos)
            {
                ushort data = 0;
                // Status records the success of each register read. A failed read keeps the
                // previous Value, which starts as ResetValue.
                registerInfo.Status = _galmezo5791Context.ReadRegister(registerInfo.Address, ref data);
                if (registerInfo.Status)
                {
                    registerInfo.Value = data;
                }
            }
            ReadChipIDResetEvent.Set();
        }

        /// <summary>
        /// 配置界面的设定写入对应寄存器字段
        /// </summary>
        private void WriteConfigField(UshortDataEventArgs args)
        {
            // A null Source is looked up as an empty key, which is not in ConfigFields, so events
            // from unmapped sources are ignored.
            if (!ConfigFields.TryGetValue(args.Source ?? "", out var field))
            {
                return;
            }
            // The field is located by address and bit offset across all loaded registers. First
            // throws if the JSON defines no field at that position.
            var bitsInfo = RegisterInfos.SelectMany(r => r.RegisterBitsList).First(b => b.Address == field.Address && b.BitBias == field.BitBias);
            bitsInfo.Value = args.Data;
            ReadChipIDResetEvent.Reset();
            // The owning register's whole Value is written, not just the field, and its Status
            // reflects the outcome of the write.
            bitsInfo.RegisterInfo.Status = _galmezo5791Context.WriteRegister(bitsInfo.Address, bitsInfo.RegisterInfo.Value);
            ReadChipIDResetEvent.Set();
        }

        /// <summary>
        /// 加载寄存器定义，关联字段与所属寄存器并生成位列表
        /// </summary>
        private static ObservableCollection<RegisterInfo> LoadRegisterInfos()
        {
            // Resolved against the application's base directory, not the current working
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GALMEZO5791Registers.json");
            var registerInfos = JsonConvert.DeserializeObject<ObservableCollection<RegisterInfo>>(File.ReadAllText(path));
            foreach (var registerInfo in registerInfos)
            {
                foreach (var bitsInfo in registerInfo.RegisterBitsList)
                {
                    // This back-link lets WriteConfigField reach the owning register from a field.
                    bitsInfo.RegisterInfo = registerInfo;
                    // Adds one bit entry per bit of the field, with indexes 0 to BitNum - 1 and an
                    // initial value of 0. A field with BitNum 3 gets bits 0, 1 and 2.
                    for (byte i = 0; i < bitsInfo.BitNum; i++)
                    {
                        bitsInfo.RegisterBitList.Add(new RegisterBitInfo(i, 0) { RegisterBitsInfo = bitsInfo });
                    }
                }
                // Values start at the documented reset values and change only after a successful
                // read from the chip.
                registerInfo.Value = registerInfo.ResetValue;
            }
            return registerInfos;
        }

        /// <summary>
        /// 按角色重建菜单
        /// </summary>
        private void UpdateUserRole()
        {
            CurrentUserRole = userService.GetCurrentUserRoleDisplayName();
            MenuBars.Clear();
            // The menu is rebuilt in AllMenuBars order and keeps only the pages the new role may
            // open. The current page is not navigated here.
            foreach (var menuBar in AllMenuBars.Where(m => userService.HasPermission(m.NameSpace)))
            {
                MenuBars.Add(menuBar);
            }
            // The toolbar command buttons are refreshed so their permission checks are applied for
            // the new role.
            FirmwareUpdateCommand.RaiseCanExecuteChanged();
            OffAxisCalibrationCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 页面导航
        /// </summary>
        private void Navigate(MenuBar menuBar)
        {
            if (menuBar == null)
            {
                return;
            }
            // The page is recorded before navigation is requested, so Initial and Logout see it
            // even if the navigation fails.
            _currentView = menuBar.NameSpace;
            regionManager.Regions[PrismManager.MainViewRegionName].RequestNavigate(menuBar.NameSpace);
        }

        /// <summary>
        /// 打开SCB固件更新对话框，前后通知GALMEZO5701页面
        /// </summary>
        private void ShowFirmwareUpdate()
        {
            // ShowDialog is modal, so false is published only after the dialog closes. GALMEZO5701
            // pages therefore see the full update window.
            eventAggregator.GetEvent<FirmwareUpdateEvent>().Publish(true);
            dialogService.ShowDialog("FirmwareUpdateView", null, _ => { });
            eventAggregator.GetEvent<FirmwareUpdateEvent>().Publish(false);
        }

        /// <summary>
        /// 打开离轴校准对话框
        /// </summary>
        private void ShowOffAxisCalibration()
        {
            dialogService.ShowDialog("EnterOffAxisCalibrationView", null, _ => { });
        }

        /// <summary>
        /// 切换用户：暂停轮询并断开、关闭共享串口后重新登录（登录对话框可重选串口，Initial读取后放行轮询），
        /// 保留当前页面（新角色无权访问时除外），取消则退出程序
        /// </summary>
        private void Logout()
        {
            // Polling is paused and the chip connection and shared serial port are closed, so the
            // login dialog can reopen a port. After a successful login, Initial's register read
            // reopens the gate.
            ReadChipIDResetEvent.Reset();
            _galmezo5791Context.DisConnected();
            SerialPortService.GetSerialPortInstance().Close();
            userService.Logout();
            dialogService.ShowDialog("LoginView", null, result =>
            {
                // After a successful login the current page is kept if the new role may open it,
                // and otherwise Configure opens the first permitted page. Any other dialog result
                // shuts the application down.
                if (result.Result == ButtonResult.OK && !userService.HasPermission(_currentView))
                {
                    // 新角色无权访问当前页面时回到第一个菜单页面
                    Configure();
                }
                else if (result.Result != ButtonResult.OK)
                {
                    Application.Current.Shutdown();
                }
            });
        }
    }
}
