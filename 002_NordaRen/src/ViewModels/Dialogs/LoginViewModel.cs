/*
 * Drives the login dialog, where the user picks a role (production operator, or admin with a
 * password) and a communication mode (UART or USB). Each choice is held twice, as an index and as
 * a pair of booleans. Each setter writes the other representation's backing fields directly and
 * raises their change notices, so both stay in step without the setters calling each other.
 * Preferences are loaded in the constructor and saved after a successful login. EnterMainWindow
 * authenticates through IUserService, replaces the chip link with the UART or USB mode resolved
 * from the container, initialises the main window's data context and closes the dialog with OK.
 */
using NordaRen.Chip;
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common;
using NordaRen.Common.Models;
using NordaRen.Services;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace NordaRen.ViewModels.Dialogs
{
    internal class LoginViewModel : BindableBase, IDialogAware
    {
        // 私有字段
        private bool _isUARTNorUSB;
        private string _selectedValueCom;
        private IList<string> _comPorts;
        private IList<string> _communicationModes;
        private string _selectedMode;
        private int _selectedUserRoleIndex;
        private bool _isAdminPasswordVisible;
        private string _adminPassword;
        private int _selectedCommunicationModeIndex;
        private bool _isProductionOperatorSelected;
        private bool _isAdminSelected;
        private bool _isUARTSelected;
        private bool _isUSBSelected;

        // 芯片操作引用
        private GALMEZO5791Context _galmezo5791Context;
        /// <summary>
        /// Serial port obtained from SerialPortService. This class sets only its baud rate (921600,
        /// in the constructor) and its port name.
        /// </summary>
        private SerialPort _serialPort;
        
        // 服务依赖
        private readonly IContainerProvider containerProvider;
        private readonly IUserService _userService;
        private readonly IUserPreferencesService _userPreferencesService;

        // 属性
        public DelegateCommand ULCommChangeCommand { get; init; }
        public DelegateCommand EnterMainWindowCommand { get; init; }
        public DelegateCommand RefreshComCommand { get; init; }
        public DelegateCommand ComChangedCommand { get; init; }
        public DelegateCommand<System.Windows.Controls.PasswordBox> PasswordChangedCommand { get; init; }

        /// <summary>
        /// True means UART and false means USB; EnterMainWindow reads it to choose the
        /// communication mode.
        /// </summary>
        public bool IsUARTNorUSB
        {
            get => _isUARTNorUSB;
            set => SetProperty(ref _isUARTNorUSB, value);
        }

        /// <summary>
        /// The setter raises no change notice. The value reaches the serial port only when
        /// ComChangedCommand runs ChangeComPort.
        /// </summary>
        public string? SelectedValueCom
        {
            get => _selectedValueCom;
            set => _selectedValueCom = value;
        }

        /// <summary>
        /// Filled by RefreshComPort from SerialPort.GetPortNames.
        /// </summary>
        public IList<string> ComPorts
        {
            get => _comPorts;
            private set => SetProperty(ref _comPorts, value);
        }

        private bool _isComPortEnable = true;
        public bool IsComPortEnable
        {
            get { return _isComPortEnable; }
            set { SetProperty(ref _isComPortEnable, value); }
        }

        // 用户角色相关属性
        public int SelectedUserRoleIndex
        {
            get => _selectedUserRoleIndex;
            set
            {
                // Index 0 is the production operator and 1 is the admin, matching the cast to
                // UserRole in EnterMainWindow. For example, setting 1 shows the password box,
                // makes IsAdminSelected true and IsProductionOperatorSelected false, and keeps any
                // typed password.
                if (SetProperty(ref _selectedUserRoleIndex, value))
                {
                    IsAdminPasswordVisible = (value == 1); // 管理员时显示密码框
                    
                    // 清空管理员密码如果切换到员工
                    if (value == 0)
                    {
                        // Switching to the operator clears the admin password, which also
                        // refreshes EnterMainWindowCommand through its observation of
                        // AdminPassword.
                        AdminPassword = string.Empty;
                    }

                    _isProductionOperatorSelected = value == 0;
                    _isAdminSelected = value == 1;
                    
                    RaisePropertyChanged(nameof(IsProductionOperatorSelected));
                    RaisePropertyChanged(nameof(IsAdminSelected));
                }
            }
        }

        public bool IsAdminPasswordVisible
        {
            get => _isAdminPasswordVisible;
            set => SetProperty(ref _isAdminPasswordVisible, value);
        }

        public string? AdminPassword
        {
            get => _adminPassword;
            set => SetProperty(ref _adminPassword, value);
        }

        // 通信模式相关属性
        public int SelectedCommunicationModeIndex
        {
            get => _selectedCommunicationModeIndex;
            set
            {
                // Index 0 is UART and 1 is USB. For example, setting 1 makes IsUARTNorUSB false,
                // IsUSBSelected true and IsUARTSelected false.
                if (SetProperty(ref _selectedCommunicationModeIndex, value))
                {
                    _isUARTNorUSB = (value == 0); // UART=0, USB=1
                    RaisePropertyChanged(nameof(IsUARTNorUSB));
                    RaisePropertyChanged(nameof(IsComPortEnable));
                    
                    _isUARTSelected = (value == 0);
                    _isUSBSelected = (value == 1);
                    RaisePropertyChanged(nameof(IsUARTSelected));
                    RaisePropertyChanged(nameof(IsUSBSelected));
                }
            }
        }

        public bool IsProductionOperatorSelected
        {
            get => _isProductionOperatorSelected;
            set
            {
                // Only a change to true does anything. A radio button turning false is left alone,
                // because the newly checked button's setter updates the shared state.
                if (SetProperty(ref _isProductionOperatorSelected, value) && value)
                {
                    _selectedUserRoleIndex = 0;
                    _isAdminSelected = false;
                    _isAdminPasswordVisible = false;
                    // Set through the property rather than the field, so the change notice reaches
                    // EnterMainWindowCommand, which observes AdminPassword.
                    AdminPassword = string.Empty;
                    
                    RaisePropertyChanged(nameof(SelectedUserRoleIndex));
                    RaisePropertyChanged(nameof(IsAdminSelected));
                    RaisePropertyChanged(nameof(IsAdminPasswordVisible));
                }
            }
        }

        public bool IsAdminSelected
        {
            get => _isAdminSelected;
            set
            {
                if (SetProperty(ref _isAdminSelected, value) && value)
                {
                    // Unlike the operator path, choosing admin keeps whatever password has already
                    // been entered.
                    _selectedUserRoleIndex = 1;
                    _isProductionOperatorSelected = false;
                    _isAdminPasswordVisible = true;
                    
                    RaisePropertyChanged(nameof(SelectedUserRoleIndex));
                    RaisePropertyChanged(nameof(IsProductionOperatorSelected));
                    RaisePropertyChanged(nameof(IsAdminPasswordVisible));
                }
            }
        }

        // 通信模式属性
        public bool IsUARTSelected
        {
            get => _isUARTSelected;
            set
            {
                if (SetProperty(ref _isUARTSelected, value) && value)
                {
                    // Same pattern for the mode: a true value selects index 0 and sets
                    // IsUARTNorUSB to true.
                    _selectedCommunicationModeIndex = 0;
                    _isUSBSelected = false;
                    _isUARTNorUSB = true; // UART=true
                    
                    RaisePropertyChanged(nameof(SelectedCommunicationModeIndex));
                    RaisePropertyChanged(nameof(IsUSBSelected));
                    RaisePropertyChanged(nameof(IsUARTNorUSB));
                }
            }
        }

        public bool IsUSBSelected
        {
            get => _isUSBSelected;
            set
            {
                if (SetProperty(ref _isUSBSelected, value) && value)
                {
                    // A true value selects index 1 and sets IsUARTNorUSB to false, so
                    // EnterMainWindow picks the USB mode.
                    _selectedCommunicationModeIndex = 1;
                    _isUARTSelected = false;
                    _isUARTNorUSB = false; // USB=false
                    
                    RaisePropertyChanged(nameof(SelectedCommunicationModeIndex));
                    RaisePropertyChanged(nameof(IsUARTSelected));
                    RaisePropertyChanged(nameof(IsUARTNorUSB));
                }
            }
        }

        #region Dialog标题与事件
        public string Title => "登陆界面";

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            
        }
        #endregion

        public LoginViewModel(IContainerProvider containerProvider)
        {
            this.containerProvider = containerProvider;
            _serialPort = SerialPortService.GetSerialPortInstance();
            _galmezo5791Context = GALMEZO5791Context.GetInstance();
            
            // 初始化服务
            _userService = containerProvider.Resolve<IUserService>();
            // Both services are resolved before LoadUserPreferences, which needs the preferences
            // service. Loading goes only through property setters, so it runs safely before the
            // commands below are built.
            _userPreferencesService = containerProvider.Resolve<IUserPreferencesService>();
            
            // 设置默认波特率
            _serialPort.BaudRate = 921600;

            // 加载用户偏好设置
            LoadUserPreferences();

            // 初始化命令
            EnterMainWindowCommand = new DelegateCommand(EnterMainWindow, CanEnterMainWindow)
                .ObservesProperty(() => SelectedUserRoleIndex)
                .ObservesProperty(() => AdminPassword);
                
            RefreshComCommand = new DelegateCommand(RefreshComPort);
            ComChangedCommand = new DelegateCommand(ChangeComPort);
            PasswordChangedCommand = new DelegateCommand<System.Windows.Controls.PasswordBox>(OnPasswordChanged);
            // Pressing Enter in the view triggers login through OnKeyDown, which applies the same
            // CanEnterMainWindow test as the button.
            KeyDownCommand = new DelegateCommand<System.Windows.Input.KeyEventArgs>(OnKeyDown);
        }

        /// <summary>
        /// 进入主窗口
        /// </summary>
        private void EnterMainWindow()
        {
            // 确定用户角色
            UserRole userRole = (UserRole)this.SelectedUserRoleIndex;
            
            // 验证并登录用户
            if (!_userService.Login(userRole, this.AdminPassword))
            {
                // A rejected login leaves the old chip connection, the communication mode and the
                // saved preferences unchanged.
                MessageBox.Show("登录失败，请检查密码是否正确。", "登录错误", 
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 释放旧连接
            try { _galmezo5791Context.DisConnected(); _galmezo5791Context._GALMEZO5791.Dispose(); } catch { }
            
            // 配置通信模式
            if (IsUARTNorUSB)
            {
                // 使用UART模式
                _galmezo5791Context.ChangeCommunicationMode(containerProvider.Resolve<GALMEZO5791UARTMode>());
        
            }
            else
            {
                // 使用USB模式
                _galmezo5791Context.ChangeCommunicationMode(containerProvider.Resolve<GALMEZO5791USBMode>());
            }
            
            // 保存用户偏好设置
            SaveUserPreferences();
            
            // 初始化主窗口
            if (Application.Current.MainWindow.DataContext is IinitialService main)
            {
                // Reached only after DisConnected and Dispose on the old link (any exception from
                // them is ignored), the mode switch and the preference save. Initial runs only if
                // the main window's DataContext implements IinitialService.
                main.Initial();
            }
            
            // 关闭登录对话框
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
        
        /// <summary>
        /// 刷新串口列表
        /// </summary>
        private void RefreshComPort()
        {
            try
            {
                // The returned array serves as the IList. A Win32Exception is shown in a message
                // box, and the previous list stays.
                ComPorts = SerialPort.GetPortNames();
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        
        /// <summary>
        /// 切换串口
        /// </summary>
        private void ChangeComPort()
        {
            // Falls back to COM1 when no port is selected.
            _serialPort.PortName = SelectedValueCom ?? "COM1";
        }
        
        /// <summary>
        /// 是否可以进入主窗口
        /// </summary>
        /// <returns>是否允许进入</returns>
        private bool CanEnterMainWindow()
        {
            // The operator (index 0) may always enter; the admin needs a non-empty password. The
            // command re-runs this whenever SelectedUserRoleIndex or AdminPassword raises a change
            // notice, including the notices raised by the radio-button setters.
            return this.SelectedUserRoleIndex == 0 || !string.IsNullOrEmpty(this.AdminPassword);
        }
        
        /// <summary>
        /// 密码变更处理
        /// </summary>
        private void OnPasswordChanged(System.Windows.Controls.PasswordBox passwordBox)
        {
            // PasswordBox.Password cannot be data-bound, so the view passes the box itself and its
            // text is copied here on each change.
            this.AdminPassword = passwordBox.Password;
        }

        /// <summary>
        /// 回车键进入主窗口
        /// </summary>
        private void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Other keys are ignored, and so is Enter while CanEnterMainWindow is false.
            if (e.Key == System.Windows.Input.Key.Enter && CanEnterMainWindow())
            {
                EnterMainWindow();
            }
        }
        
        /// <summary>
        /// 加载用户偏好设置
        /// </summary>
        private void LoadUserPreferences()
        {
            try
            {
                // Any nonzero role index selects admin, and any nonzero mode index selects USB. If
                // anything here throws, the remaining steps are skipped (possibly including the
                // port refresh) and SetDefaultSettings applies operator and USB.
                var prefs = _userPreferencesService.LoadPreferences();
                
                // 设置用户角色
                if (prefs.UserRoleIndex == 0)
                {
                    IsProductionOperatorSelected = true;
                }
                else
                {
                    IsAdminSelected = true;
                }
                
                // 设置通信模式
                if (prefs.CommunicationModeIndex == 0)
                {
                    IsUARTSelected = true;
                }
                else
                {
                    IsUSBSelected = true;
                }
                
                // 初始化串口列表
                RefreshComPort();
                
                // 如果有保存的COM端口并且该端口存在，则选中它
                if (!string.IsNullOrEmpty(prefs.SelectedComPort) && 
                    ComPorts != null && 
                    ComPorts.Contains(prefs.SelectedComPort))
                {
                    // A saved port is reselected only if it is still in the refreshed list. This
                    // sets SelectedValueCom without calling ChangeComPort.
                    SelectedValueCom = prefs.SelectedComPort;
                }
            }
            catch (Exception)
            {
                // 如果加载失败，使用默认设置
                SetDefaultSettings();
            }
        }
        
        /// <summary>
        /// 设置默认选项
        /// </summary>
        private void SetDefaultSettings()
        {
            // Used only when loading preferences fails.
            IsProductionOperatorSelected = true;
            IsUSBSelected = true;
        }
        
        /// <summary>
        /// 保存用户偏好设置
        /// </summary>
        private void SaveUserPreferences()
        {
            // Starts from the stored preferences object, so fields this class does not touch keep
            // their saved values. Any save error is swallowed and login continues.
            try
            {
                // 加载现有的偏好设置对象
                var prefs = _userPreferencesService.LoadPreferences();
                
                // 保存用户角色
                prefs.UserRoleIndex = SelectedUserRoleIndex;
                
                // 保存通信模式
                prefs.CommunicationModeIndex = SelectedCommunicationModeIndex;
                
                // 保存选中的COM端口
                if (!string.IsNullOrEmpty(SelectedValueCom))
                {
                    // Written only when a port is selected, so an empty selection keeps the
                    // previously saved port.
                    prefs.SelectedComPort = SelectedValueCom;
                }
                
                // 保存到文件
                _userPreferencesService.SavePreferences(prefs);
            }
            catch (Exception)
            {
                // 如果保存失败，忽略错误
            }
        }

        /// <summary>
        /// 键盘按键事件处理
        /// </summary>
        public DelegateCommand<System.Windows.Input.KeyEventArgs> KeyDownCommand { get; init; }
    }
}
