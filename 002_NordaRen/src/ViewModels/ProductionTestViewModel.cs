/*
 * Runs the GALMEZO5791 production test screen. It lists and validates configuration files, then
 * executes the TestStep sequence against the chip on a background task, logging each step and
 * building one TestReport per chip. While a test runs it keeps
 * MainWindowViewModel.ReadChipIDResetEvent reset so the main window's polling leaves the chip
 * alone, and StartTest's finally block releases it. With auto test enabled, TestLoop repeats
 * insert, test and remove until _testCts is cancelled by StopTest or by leaving the page. Work
 * done on the test task reaches LogItems, ComparisonItems and Progress through the dispatcher.
 * Each finished report is written to a CSV file, and the latest one can be exported as HTML.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common.Models;
using NordaRen.Events;
using NordaRen.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace NordaRen.ViewModels
{
    /// <summary>
    /// GALMEZO5791产测界面视图模型
    /// </summary>
    public class ProductionTestViewModel : BindableBase, INavigationAware
    {
        private readonly GALMEZO5791Context _galmezo5791Context;
        private readonly IEventAggregator _eventAggregator;
        private readonly IConfigurationManager _configurationManager;
        private readonly IConfigurationConverter _configurationConverter;
        private readonly ITestReportService _testReportService;
        private readonly IUserPreferencesService _userPreferencesService;
        private readonly IUserService _userService;
        /// <summary>
        /// Replaced on every StartTest. Its token is checked by every wait and before each step
        /// attempt, so cancelling it is the only way to end an auto-test loop.
        /// </summary>
        private CancellationTokenSource? _testCts;

        /// <summary>
        /// 本次会话的产测报告
        /// </summary>
        private readonly List<TestReport> _sessionReports = new();
        /// <summary>
        /// 正在进行的测试报告，测试期间的日志同时记入其中
        /// </summary>
        private TestReport? _currentReport;
        /// <summary>
        /// 对齿测试累计的输出计数
        /// </summary>
        private int _toothCount;

        /// <summary>
        /// 日志条目最大数量（UI显示上限）
        /// </summary>
        private const int MaxLogItems = 200;
        /// <summary>
        /// 日志批量删除数量（超过上限时一次性删除的条数）
        /// </summary>
        private const int LogTrimCount = 100;
        /// <summary>
        /// 导入模板时使用的配置名称
        /// </summary>
        private const string TemplateName = "生产配置模板1";
        /// <summary>
        /// 修改产测设置所需的权限
        /// </summary>
        private const string SettingsPermission = "ProductionTestSettings";
        /// <summary>
        /// 等待操作员转动磁铁的超时时间（离轴校准、对齿测试），毫秒
        /// </summary>
        private const int OperatorActionTimeoutMs = 30000;
        /// <summary>
        /// 芯片检测与状态轮询间隔，毫秒
        /// </summary>
        private const int PollIntervalMs = 50;
        /// <summary>
        /// 上下电及暂停后台读取后的等待时间，毫秒
        /// </summary>
        private const int SettleTimeMs = 100;

        #region 测试状态

        private bool _isTesting;
        /// <summary>
        /// 是否正在测试
        /// </summary>
        public bool IsTesting
        {
            get => _isTesting;
            // The Load, Start and Stop commands observe this property, so changing it re-evaluates
            // whether each can run.
            set => SetProperty(ref _isTesting, value);
        }

        /// <summary>
        /// 测试进度
        /// </summary>
        public TestProgressTracker Progress { get; } = new TestProgressTracker();
        #endregion

        #region 配置

        private ConfigurationFileInfo? _selectedConfigurationFile;
        /// <summary>
        /// 选中的配置文件
        /// </summary>
        public ConfigurationFileInfo? SelectedConfigurationFile
        {
            get => _selectedConfigurationFile;
            // An empty or refreshed list can set this to null, which disables
            // LoadConfigurationCommand.
            set => SetProperty(ref _selectedConfigurationFile, value);
        }

        private ProductionConfig? _currentConfig;
        /// <summary>
        /// 当前加载的生产配置
        /// </summary>
        public ProductionConfig? CurrentConfig
        {
            get => _currentConfig;
            // Set only after a configuration file validates and loads, and it is what enables
            // StartTestCommand.
            set => SetProperty(ref _currentConfig, value);
        }
        #endregion

        #region 产测设置

        /// <summary>
        /// 产测设置
        /// </summary>
        public ProductionTestPreferences Preferences { get; }

        private bool _canEditPreferences;
        /// <summary>
        /// 当前用户是否可修改产测设置
        /// </summary>
        public bool CanEditPreferences
        {
            get => _canEditPreferences;
            // SavePreferencesCommand observes this value. The constructor and UserRoleChanged keep
            // it in step with the current role.
            set => SetProperty(ref _canEditPreferences, value);
        }
        #endregion

        #region 集合
        /// <summary>
        /// 测试日志
        /// </summary>
        public ObservableCollection<TestLogItem> LogItems { get; } = new();
        /// <summary>
        /// 可用的配置文件
        /// </summary>
        public ObservableCollection<ConfigurationFileInfo> ConfigurationFiles { get; } = new();
        /// <summary>
        /// 当前配置的显示项
        /// </summary>
        public ObservableCollection<ConfigDisplayItem> ConfigDisplayItems { get; } = new();
        /// <summary>
        /// 导入配置与芯片配置的对比项
        /// </summary>
        public ObservableCollection<ConfigComparisonTableItem> ComparisonItems { get; } = new();
        #endregion

        #region 命令
        public DelegateCommand RefreshConfigurationsCommand { get; }
        public DelegateCommand ImportTemplateCommand { get; }
        public DelegateCommand LoadConfigurationCommand { get; }
        public DelegateCommand StartTestCommand { get; }
        public DelegateCommand StopTestCommand { get; }
        public DelegateCommand ExportReportCommand { get; }
        public DelegateCommand SavePreferencesCommand { get; }
        #endregion

        #region 构造与生命周期
        /// <summary>
        /// The singleton chip context is shared with MainWindowViewModel. That is why the test
        /// holds the shared poll gate rather than a private lock.
        /// </summary>
        public ProductionTestViewModel(IEventAggregator eventAggregator, IConfigurationManager configurationManager,
            IConfigurationConverter configurationConverter, ITestReportService testReportService,
            IUserPreferencesService userPreferencesService, IUserService userService)
        {
            _galmezo5791Context = GALMEZO5791Context.GetInstance();
            _eventAggregator = eventAggregator;
            _configurationManager = configurationManager;
            _configurationConverter = configurationConverter;
            _testReportService = testReportService;
            _userPreferencesService = userPreferencesService;
            _userService = userService;

            // Preferences is loaded once here. SavePreferences writes this same instance back, so
            // edits in the UI go straight into what gets saved.
            Preferences = _userPreferencesService.LoadPreferences().ProductionTestPreferences;
            CanEditPreferences = _userService.HasPermission(SettingsPermission);
            _userService.UserRoleChanged += () => CanEditPreferences = _userService.HasPermission(SettingsPermission);

            RefreshConfigurationsCommand = new DelegateCommand(RefreshConfigurations);
            ImportTemplateCommand = new DelegateCommand(ImportTemplate);
            // ObservesProperty makes Prism re-evaluate CanExecute whenever the named property
            // raises PropertyChanged.
            LoadConfigurationCommand = new DelegateCommand(LoadConfiguration, () => !IsTesting && SelectedConfigurationFile != null)
                .ObservesProperty(() => IsTesting)
                .ObservesProperty(() => SelectedConfigurationFile);
            StartTestCommand = new DelegateCommand(StartTest, () => !IsTesting && CurrentConfig != null)
                .ObservesProperty(() => IsTesting)
                .ObservesProperty(() => CurrentConfig);
            StopTestCommand = new DelegateCommand(StopTest, () => IsTesting)
                .ObservesProperty(() => IsTesting);
            ExportReportCommand = new DelegateCommand(ExportReport);
            SavePreferencesCommand = new DelegateCommand(SavePreferences, () => CanEditPreferences)
                .ObservesProperty(() => CanEditPreferences);

            // This goes through the dispatcher like every log entry, so the view model must be
            // created while an Application exists.
            AddLogItem(LogLevel.Info, "GALMEZO5791 产测界面已就绪");
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The list is re-read every time the page is shown, so files added on disk appear
            // without a manual refresh.
            RefreshConfigurations();
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // 离开界面时停止测试，测试流程结束时会恢复后台读取
            _testCts?.Cancel();
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance, so logs, reports and the loaded
        /// configuration survive leaving and returning to the page.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        #endregion

        #region 命令处理

        /// <summary>
        /// 刷新配置文件列表
        /// </summary>
        private async void RefreshConfigurations()
        {
            // The current path is passed so the same file stays selected when it still exists
            // after the refresh.
            await RefreshConfigurationsAsync(SelectedConfigurationFile?.FilePath);
        }

        /// <summary>
        /// 重新列出配置文件，并选中指定路径的文件（没有时选第一个）
        /// </summary>
        private async Task RefreshConfigurationsAsync(string? selectPath)
        {
            try
            {
                var files = await _configurationManager.GetAvailableConfigurationsAsync();
                ConfigurationFiles.Clear();
                foreach (var file in files)
                    ConfigurationFiles.Add(file);
                // Falls back to the first file when the previous path is missing, and to null when
                // there are no files.
                SelectedConfigurationFile = files.FirstOrDefault(f => f.FilePath == selectPath) ?? files.FirstOrDefault();
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"刷新配置列表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 在默认配置目录中生成模板配置
        /// </summary>
        private async void ImportTemplate()
        {
            try
            {
                // The template always goes into the default configuration directory under the
                // fixed TemplateName file name.
                string targetPath = Path.Combine(_configurationManager.GetDefaultConfigDirectory(), $"{TemplateName}.json");
                if (!await _configurationManager.ImportTemplateAsync(TemplateName, targetPath))
                {
                    AddLogItem(LogLevel.Error, $"导入模板失败: {targetPath}");
                    return;
                }
                AddLogItem(LogLevel.Success, $"模板已导入: {targetPath}");
                // Refreshing with the new path selects the imported template right away, ready to
                // load.
                await RefreshConfigurationsAsync(targetPath);
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"导入模板失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 验证并加载选中的配置文件
        /// </summary>
        private async void LoadConfiguration()
        {
            var file = SelectedConfigurationFile;
            if (file == null) return;

            // Validation comes before loading. Every error is both logged and shown together in
            // one message box, and nothing already loaded is changed.
            var validation = await _configurationManager.ValidateConfigurationFileAsync(file.FilePath);
            if (!validation.IsValid)
            {
                foreach (var message in validation.ErrorMessages)
                    AddLogItem(LogLevel.Error, message);
                MessageBox.Show($"配置文件验证失败:\n{string.Join("\n", validation.ErrorMessages)}", "配置错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var config = await _configurationManager.LoadConfigurationAsync(file.FilePath);
            if (config == null)
            {
                AddLogItem(LogLevel.Error, $"加载配置失败: {file.FilePath}");
                return;
            }

            // Setting CurrentConfig enables StartTestCommand. The old comparison rows are cleared
            // because they belong to the previous configuration.
            CurrentConfig = config;
            ConfigDisplayItems.Clear();
            foreach (var item in _configurationConverter.GetConfigDisplayItems(config))
                ConfigDisplayItems.Add(item);
            ComparisonItems.Clear();
            AddLogItem(LogLevel.Info, $"已加载配置: {config.ConfigurationName} ({file.FileName})");
        }

        /// <summary>
        /// 保存产测设置（需要产测设置权限）
        /// </summary>
        private void SavePreferences()
        {
            // Permission is checked again here, in addition to the command's CanExecute.
            if (!_userService.HasPermission(SettingsPermission)) return;
            // The full preferences are reloaded so that only the production-test section is
            // replaced and all other sections are saved unchanged.
            var preferences = _userPreferencesService.LoadPreferences();
            preferences.ProductionTestPreferences = Preferences;
            _userPreferencesService.SavePreferences(preferences);
            AddLogItem(LogLevel.Info, "产测设置已保存");
        }

        /// <summary>
        /// 将最近一次产测报告导出为HTML
        /// </summary>
        private async void ExportReport()
        {
            // Only this session's reports are held in memory, and the most recent one is exported,
            // whether it passed, failed or was cancelled.
            var report = _sessionReports.LastOrDefault();
            if (report == null)
            {
                MessageBox.Show("暂无产测报告可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出产测报告",
                Filter = "HTML文件 (*.html)|*.html",
                DefaultExt = "html",
                FileName = _testReportService.GetDefaultReportFileName(report.ConfigurationName, DateTime.Now)
            };
            // ShowDialog returns bool?; a cancelled or closed dialog returns without logging
            // anything.
            if (dialog.ShowDialog() != true) return;

            if (await _testReportService.GenerateReportAsync(report, dialog.FileName))
            {
                AddLogItem(LogLevel.Success, $"产测报告已导出: {dialog.FileName}");
            }
            else
            {
                AddLogItem(LogLevel.Error, $"导出产测报告失败: {dialog.FileName}");
                MessageBox.Show("导出产测报告失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region 测试流程
        private async void StartTest()
        {
            var config = CurrentConfig;
            // This repeats the CanExecute guard, so a second start is ignored while a test is
            // running.
            if (IsTesting || config == null) return;

            // The previous source has finished by now because IsTesting was false, so it is
            // disposed before it is replaced.
            _testCts?.Dispose();
            _testCts = new CancellationTokenSource();
            var ct = _testCts.Token;
            IsTesting = true;
            AddLogItem(LogLevel.Info, $"开始产测, 配置: {config.ConfigurationName}{(Preferences.IsAutoTestEnabled ? "（自动检测）" : "")}");

            // 占用芯片：暂停主窗口的后台读取线程
            MainWindowViewModel.ReadChipIDResetEvent.Reset();
            try
            {
                // Task.Run awaits the whole async TestLoop on the thread pool. A cancellation
                // anywhere inside surfaces here as OperationCanceledException.
                await Task.Run(() => TestLoop(config, ct));
            }
            catch (OperationCanceledException)
            {
                AddLogItem(LogLevel.Warning, "测试被用户取消");
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"测试异常: {ex.Message}");
            }
            finally
            {
                // The poll gate is reopened and IsTesting cleared on every exit path: normal end,
                // cancellation or any other exception.
                MainWindowViewModel.ReadChipIDResetEvent.Set();
                IsTesting = false;
                AddLogItem(LogLevel.Info, "测试已停止");
            }
        }

        private void StopTest()
        {
            // This only requests a stop; the log line is written before the test actually ends.
            _testCts?.Cancel();
            AddLogItem(LogLevel.Warning, "用户请求停止测试");
        }

        /// <summary>
        /// 单次测试；自动检测启动时循环：等待芯片插入 -> 测试 -> 等待芯片移除，直到停止
        /// </summary>
        private async Task TestLoop(ProductionConfig config, CancellationToken ct)
        {
            // After StartTest resets the gate, this short pause lets the main window finish the
            // poll round already in progress before the test touches the chip.
            Thread.Sleep(SettleTimeMs);
            if (!Preferences.IsAutoTestEnabled)
            {
                await RunTestAsync(config, ct);
                return;
            }

            // The loop ends only by exception, usually cancellation. A failed chip is logged and
            // reported, and the loop then waits for the next one.
            while (true)
            {
                UpdateStatusMessage("等待芯片插入...");
                WaitForChip(true, ct);
                await RunTestAsync(config, ct);
                UpdateStatusMessage("请移除芯片...");
                WaitForChip(false, ct);
            }
        }

        /// <summary>
        /// 按顺序执行全部测试步骤，生成测试报告并追加到循环测试CSV
        /// </summary>
        private async Task RunTestAsync(ProductionConfig config, CancellationToken ct)
        {
            // Steps run in ascending order of their enum values, and TotalSteps counts every enum
            // value, including skipped steps.
            var steps = Enum.GetValues<TestStep>();
            var report = new TestReport
            {
                ConfigurationName = config.ConfigurationName,
                ChipId = (_sessionReports.Count + 1).ToString(),
                StartTime = DateTime.Now,
                Result = TestResultType.Pass
            };
            // While this is set, AddLogItem also copies every log entry into the report.
            _currentReport = report;
            Application.Current.Dispatcher.Invoke(() =>
            {
                ComparisonItems.Clear();
                Progress.TotalSteps = steps.Length;
                Progress.CurrentStepNumber = 0;
                Progress.ProgressPercentage = 0;
                Progress.CurrentStatus = TestStatus.Running;
                Progress.ErrorMessage = null;
                Progress.StartTime = report.StartTime;
                Progress.EndTime = null;
            });
            AddLogItem(LogLevel.Info, $"开始测试芯片 #{report.ChipId}");

            try
            {
                // The loop stops at the first failed step because Result becomes Fail. Later steps
                // get no entry in StepStatuses.
                for (int i = 0; i < steps.Length && report.Result == TestResultType.Pass; i++)
                {
                    UpdateProgress(steps[i], i + 1, TestStatus.Running);
                    var status = RunStep(steps[i], config, report, ct);
                    report.StepStatuses[steps[i]] = status;
                    UpdateProgress(steps[i], i + 1, status);
                    if (status == TestStatus.Failed)
                        report.Result = TestResultType.Fail;
                }
            }
            catch (OperationCanceledException)
            {
                // The report is marked cancelled and the exception is rethrown, so TestLoop and
                // StartTest stop as well.
                report.Result = TestResultType.Cancelled;
                throw;
            }
            finally
            {
                // The finally block runs on pass, fail and cancel alike, so every started chip is
                // logged, kept in _sessionReports and written to the CSV.
                report.EndTime = DateTime.Now;
                var (level, text) = report.Result switch
                {
                    TestResultType.Pass => (LogLevel.Success, "通过"),
                    TestResultType.Cancelled => (LogLevel.Warning, "已取消"),
                    _ => (LogLevel.Error, "失败")
                };
                // Duration is shown in seconds with one decimal place; for example, 12.34 s is
                // printed as 12.3.
                AddLogItem(level, $"芯片 #{report.ChipId} 测试{text}, 用时 {(report.EndTime - report.StartTime).TotalSeconds:F1} s");
                _currentReport = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _sessionReports.Add(report);
                    Progress.CurrentStep = null;
                    Progress.CurrentStatus = report.Result == TestResultType.Pass ? TestStatus.Completed : TestStatus.Failed;
                    Progress.EndTime = report.EndTime;
                });

                // The CSV path comes from the configuration name and this chip's start time. A
                // write failure is only logged and does not change the result.
                string csvPath = _testReportService.GetLoopTestReportFileName(config.ConfigurationName, report.StartTime);
                if (!await _testReportService.ExportToCsvAsync(new[] { report }, csvPath))
                    AddLogItem(LogLevel.Error, $"测试记录写入失败: {csvPath}");
            }
        }

        /// <summary>
        /// 执行单个步骤：未启用则跳过，否则最多尝试MaxRetryCount次
        /// </summary>
        private TestStatus RunStep(TestStep step, ProductionConfig config, TestReport report, CancellationToken ct)
        {
            string name = Describe(step);
            if (!IsStepEnabled(step, config))
            {
                AddLogItem(LogLevel.Info, $"{name}: 已跳过", step);
                return TestStatus.Skipped;
            }

            // There is always at least one attempt: a MaxRetryCount of 0 or 1 gives one, and 3
            // gives three.
            int attempts = Math.Max(1, Preferences.MaxRetryCount);
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // Cancellation is checked before every attempt, so a stop request never waits
                // through the remaining retries.
                ct.ThrowIfCancellationRequested();
                if (attempt > 1)
                    AddLogItem(LogLevel.Warning, $"{name}: 第{attempt}次尝试", step);
                try
                {
                    // A false result or a non-cancellation exception moves on to the next attempt.
                    // Only running out of attempts returns Failed.
                    if (ExecuteStep(step, config, report, ct))
                    {
                        AddLogItem(LogLevel.Success, $"{name}: 完成", step);
                        return TestStatus.Completed;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than counted as a failed attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    AddLogItem(LogLevel.Error, $"{name}异常: {ex.Message}", step);
                }
            }

            AddLogItem(LogLevel.Error, $"{name}: 失败", step);
            return TestStatus.Failed;
        }

        /// <summary>
        /// Axis calibration runs only when auto calibration is enabled and the configuration's mode
        /// is "离轴". Register configuration, register save and any other step always run.
        /// </summary>
        private bool IsStepEnabled(TestStep step, ProductionConfig config) => step switch
        {
            TestStep.ChipReset => Preferences.IsChipResetEnabled,
            TestStep.AxisCalibration => Preferences.IsAutoCalibrationEnabled && config.OnOffAxisMode == "离轴",
            TestStep.ToothTest => Preferences.IsToothTestEnabled,
            TestStep.PlaneMagTest => Preferences.IsPlaneMagTestEnabled,
            _ => true
        };

        /// <summary>
        /// The default arm handles PlaneMagTest and any other step value.
        /// </summary>
        private bool ExecuteStep(TestStep step, ProductionConfig config, TestReport report, CancellationToken ct) => step switch
        {
            TestStep.ChipReset => ResetChip(),
            TestStep.RegisterConfig => ConfigureRegisters(config, report),
            TestStep.AxisCalibration => CalibrateAxis(config, ct),
            TestStep.RegisterSave => SaveRegisters(),
            TestStep.ToothTest => TestTooth(config, ct),
            _ => TestPlaneMagneticField(report)
        };

        /// <summary>
        /// 等待芯片插入（present为true）或移除（present为false）
        /// </summary>
        private void WaitForChip(bool present, CancellationToken ct)
        {
            // The chip is checked every 200 ms (four poll intervals) with no timeout. The wait
            // ends early when the token is cancelled, and the next line then throws.
            while (IsChipPresent() != present)
            {
                ct.WaitHandle.WaitOne(PollIntervalMs * 4);
                ct.ThrowIfCancellationRequested();
            }
            AddLogItem(LogLevel.Info, present ? "检测到芯片" : "芯片已移除");
        }

        /// <summary>
        /// 芯片类型寄存器读数为GALMEZO5791时视为芯片在位
        /// </summary>
        private bool IsChipPresent()
        {
            ushort chipType = 0;
            // A failed read counts as no chip present, the same as a chip of the wrong type.
            return _galmezo5791Context.ReadRegister((byte)Register_ADD.Chip_Type_ADD, ref chipType)
                && chipType == (ushort)Chip_Type.GALMEZO5791;
        }

        /// <summary>
        /// 轮询等待条件成立，超时返回false
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, CancellationToken ct)
        {
            // The condition is checked before the deadline, so an already-true condition returns
            // at once. Otherwise it is polled every 50 ms for up to 30 s.
            var deadline = DateTime.Now.AddMilliseconds(OperatorActionTimeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                ct.WaitHandle.WaitOne(PollIntervalMs);
                ct.ThrowIfCancellationRequested();
            }
            return true;
        }
        #endregion

        #region 测试步骤

        /// <summary>
        /// 芯片重置：VDD1断电再上电，芯片类型寄存器须为GALMEZO5791
        /// </summary>
        private bool ResetChip()
        {
            // VDD1 is cut, then restored at 3.3 V, with a 100 ms settle time after each change
            // before the type register is checked.
            _galmezo5791Context.DisconnectVDD(VDD_Index.VDD1_Index);
            Thread.Sleep(SettleTimeMs);
            _galmezo5791Context.ConnectVDD(VDD_Index.VDD1_Index, Power_Index.Power3V3);
            Thread.Sleep(SettleTimeMs);
            if (IsChipPresent()) return true;
            AddLogItem(LogLevel.Error, "未识别到GALMEZO5791芯片", TestStep.ChipReset);
            return false;
        }

        /// <summary>
        /// 寄存器配置：写入配置、读回并与导入配置对比，有差异则失败
        /// </summary>
        private bool ConfigureRegisters(ProductionConfig config, TestReport report)
        {
            var registers = _configurationConverter.ConvertToRegisterConfig(config);
            var readBack = new Dictionary<byte, ushort>();
            // Each register is written and then read back in turn. The first write or read failure
            // aborts the step without comparing the rest.
            foreach (var (address, value) in registers)
            {
                ushort chipValue = 0;
                if (!_galmezo5791Context.WriteRegister(address, value) || !_galmezo5791Context.ReadRegister(address, ref chipValue))
                {
                    AddLogItem(LogLevel.Error, $"寄存器0x{address:X2}读写失败", TestStep.RegisterConfig);
                    return false;
                }
                readBack[address] = chipValue;
            }

            // The read-back words are converted back into configuration form, so the comparison
            // uses the same names and units as the imported file.
            var comparison = _configurationConverter.CompareConfigs(config, _configurationConverter.ConvertFromRegisterConfig(readBack));
            // Units are looked up by display name to fill the comparison table. ToDictionary
            // throws if two display items share the same name.
            var units = _configurationConverter.GetConfigDisplayItems(config).ToDictionary(d => d.DisplayName, d => d.Unit);
            report.ComparisonItems = comparison.ComparisonItems;
            Application.Current.Dispatcher.Invoke(() =>
            {
                ComparisonItems.Clear();
                foreach (var item in comparison.ComparisonItems)
                {
                    // A comparison name with no matching display item gets a null unit from
                    // GetValueOrDefault.
                    ComparisonItems.Add(new ConfigComparisonTableItem
                    {
                        ConfigName = item.ConfigName,
                        ImportedValue = item.ImportedValue,
                        ChipValue = item.ChipValue,
                        Unit = units.GetValueOrDefault(item.ConfigName),
                        IsMatch = item.IsMatch
                    });
                }
            });
            AddLogItem(comparison.IsMatch ? LogLevel.Info : LogLevel.Error, comparison.Summary, TestStep.RegisterConfig);
            // Any mismatch fails the step, and RunStep will then retry the whole write and
            // read-back.
            return comparison.IsMatch;
        }

        /// <summary>
        /// 离轴校准：使用离轴参数时直接写入寄存器33-38，否则启动校准并等待状态寄存器回到0
        /// </summary>
        private bool CalibrateAxis(ProductionConfig config, CancellationToken ct)
        {
            // With stored parameters no rotation is needed: the six values go to consecutive
            // addresses from FirstGain_ADD, in the order gain, X offset, Y offset for the first
            // set and then the second.
            if (config.UseOffAxisParameter)
            {
                var p = config.OffAxisCalibrationParams;
                ushort[] values = { p.FG, p.FXO, p.FYO, p.SG, p.SXO, p.SYO };
                for (int i = 0; i < values.Length; i++)
                {
                    if (!_galmezo5791Context.WriteRegister((byte)(Register_ADD.FirstGain_ADD + i), values[i]))
                    {
                        AddLogItem(LogLevel.Error, "写入离轴校准参数失败", TestStep.AxisCalibration);
                        return false;
                    }
                }
                AddLogItem(LogLevel.Info, "已写入离轴校准参数", TestStep.AxisCalibration);
                return true;
            }

            if (!_galmezo5791Context.CalibrateStart())
            {
                AddLogItem(LogLevel.Error, "芯片未进入校准状态", TestStep.AxisCalibration);
                return false;
            }
            AddLogItem(LogLevel.Info, "离轴校准中, 请转动磁铁...", TestStep.AxisCalibration);

            bool finished = false;
            try
            {
                finished = WaitUntil(() =>
                {
                    // A failed status read makes the condition false, so it counts as calibration
                    // not finished.
                    ushort status = ushort.MaxValue;
                    return _galmezo5791Context.ReadRegister((byte)Register_ADD.Status_ADD, ref status) && status == (ushort)Chip_Status.Idle;
                }, ct);
            }
            finally
            {
                // finished stays false on timeout and when WaitUntil throws on cancellation, so
                // the chip is told to stop calibrating in both cases.
                if (!finished)
                    _galmezo5791Context.CalibrateStop();
            }
            if (!finished)
                AddLogItem(LogLevel.Error, "离轴校准超时", TestStep.AxisCalibration);
            return finished;
        }

        /// <summary>
        /// 寄存器保存：读出待保存的寄存器并写入芯片存储
        /// </summary>
        private bool SaveRegisters()
        {
            // The order of this array decides which value fills which RegisterStruct field below,
            // so the two lists must be kept in step.
            Register_ADD[] addresses =
            {
                Register_ADD.Config_ADD, Register_ADD.Config2_ADD, Register_ADD.Config3_ADD, Register_ADD.Config4_ADD,
                Register_ADD.CalStatus_ADD, Register_ADD.FirstGain_ADD, Register_ADD.FirstXOffset_ADD, Register_ADD.FirstYOffset_ADD,
                Register_ADD.SecondGain_ADD, Register_ADD.SecondXOffset_ADD, Register_ADD.SecondYOffset_ADD
            };
            var values = new ushort[addresses.Length];
            for (int i = 0; i < addresses.Length; i++)
            {
                if (!_galmezo5791Context.ReadRegister((byte)addresses[i], ref values[i]))
                {
                    // The failed register address is logged in decimal here, unlike the
                    // hexadecimal address used in ConfigureRegisters.
                    AddLogItem(LogLevel.Error, $"读取寄存器{(byte)addresses[i]}失败", TestStep.RegisterSave);
                    return false;
                }
            }

            var registerStruct = new RegisterStruct
            {
                reg_config = values[0], reg_config2 = values[1], reg_config3 = values[2], reg_config4 = values[3], reg_cal_status = values[4],
                reg_FirstGain = values[5], reg_FirstXOffset = values[6], reg_FirstYOffset = values[7],
                reg_SecondGain = values[8], reg_SecondXOffset = values[9], reg_SecondYOffset = values[10]
            };
            // The parameters are saved only after all eleven reads succeed.
            if (_galmezo5791Context.RegisterParaSave(registerStruct)) return true;
            AddLogItem(LogLevel.Error, "寄存器参数保存失败", TestStep.RegisterSave);
            return false;
        }

        /// <summary>
        /// 对齿测试：开启输出，累计输出计数直到其绝对值达到齿数
        /// </summary>
        private bool TestTooth(ProductionConfig config, CancellationToken ct)
        {
            var toothEvent = _eventAggregator.GetEvent<TransIntDataEvent>();
            // The count is reset and the subscription added before output is enabled, so no count
            // from this run is missed.
            Interlocked.Exchange(ref _toothCount, 0);
            toothEvent.Subscribe(OnToothData);
            try
            {
                if (!_galmezo5791Context.OutputEnable())
                {
                    AddLogItem(LogLevel.Error, "芯片输出使能失败", TestStep.ToothTest);
                    return false;
                }
                AddLogItem(LogLevel.Info, $"请转动磁铁一圈, 目标齿数 {config.ToothNumber}", TestStep.ToothTest);
                // The absolute value lets either rotation direction pass. With ToothNumber 36,
                // counts that add up to -36 or to 36 both succeed.
                if (WaitUntil(() => Math.Abs(Volatile.Read(ref _toothCount)) >= config.ToothNumber, ct)) return true;
                AddLogItem(LogLevel.Error, $"对齿测试超时, 计数 {Volatile.Read(ref _toothCount)}", TestStep.ToothTest);
                return false;
            }
            finally
            {
                // Unsubscribing and disabling output happen on success, failure, timeout and
                // cancellation alike, so later steps see no tooth events.
                toothEvent.Unsubscribe(OnToothData);
                _galmezo5791Context.OutputDisable();
            }
        }

        /// <summary>
        /// Interlocked is used because events may be handled on a different thread from the one
        /// polling the count in WaitUntil.
        /// </summary>
        private void OnToothData(IntDataEventArgs args) => Interlocked.Add(ref _toothCount, args.Data);

        /// <summary>
        /// 平面磁场测试：X/Y（有符号）平方和开方，须在上下限之间
        /// </summary>
        private bool TestPlaneMagneticField(TestReport report)
        {
            ushort xMag = 0, yMag = 0;
            if (!_galmezo5791Context.GetMagneticField(ref xMag, ref yMag))
            {
                AddLogItem(LogLevel.Error, "读取磁场失败", TestStep.PlaneMagTest);
                return false;
            }
            // The raw words are reinterpreted as signed and then widened to double. For example, X
            // = -300 and Y = 400 give exactly 500.
            double x = (short)xMag, y = (short)yMag;
            report.PlaneMagneticField = Math.Sqrt(x * x + y * y);
            // Both limits are inclusive, so a field equal to either limit passes.
            bool pass = report.PlaneMagneticField >= Preferences.PlaneMagLowerLimit && report.PlaneMagneticField <= Preferences.PlaneMagUpperLimit;
            AddLogItem(pass ? LogLevel.Info : LogLevel.Error,
                $"平面磁场 {report.PlaneMagneticField:F1}（范围 {Preferences.PlaneMagLowerLimit}~{Preferences.PlaneMagUpperLimit}）", TestStep.PlaneMagTest);
            return pass;
        }
        #endregion

        #region 辅助
        private void AddLogItem(LogLevel level, string message, TestStep? step = null)
        {
            // Invoke runs the update synchronously on the UI thread, so callers on the test task
            // wait until the entry has been added.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var item = new TestLogItem(level, message, step);
                LogItems.Add(item);
                _currentReport?.LogItems.Add(item);
                // Once the count exceeds 200, the oldest 100 entries are dropped; the 201st entry
                // leaves 101. The copies kept in the report are not trimmed.
                if (LogItems.Count > MaxLogItems)
                {
                    for (int i = 0; i < LogTrimCount; i++)
                        LogItems.RemoveAt(0);
                }
            });
        }

        private void UpdateProgress(TestStep step, int stepNumber, TestStatus status)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Progress.CurrentStep = step;
                Progress.CurrentStepNumber = stepNumber;
                Progress.CurrentStatus = status;
                // A running step counts only the steps before it. With six steps, step 3 shows 33
                // while running (2 * 100 / 6 in integer math) and 50 once finished.
                Progress.ProgressPercentage = (status == TestStatus.Running ? stepNumber - 1 : stepNumber) * 100 / Progress.TotalSteps;
                Progress.StatusMessage = $"{Describe(step)}: {Describe(status)}";
                if (status == TestStatus.Failed)
                    Progress.ErrorMessage = $"{Describe(step)}失败";
            });
        }

        private void UpdateStatusMessage(string message)
        {
            // This only changes the status text; step number, percentage and status are left as
            // they are.
            Application.Current.Dispatcher.Invoke(() => Progress.StatusMessage = message);
        }

        /// <summary>
        /// 枚举的Description文本
        /// </summary>
        private static string Describe(Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        #endregion
    }
}
