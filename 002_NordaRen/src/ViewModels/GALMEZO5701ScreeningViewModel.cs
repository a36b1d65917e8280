/*
 * Runs an interactive magnetic-chip screening session from a WPF view and judges each chip against
 * editable gain, offset and plane-field limits. On navigation the view blocks the main window's
 * chip-ID scan, enables the chip mode and reapplies the last saved limits. StartScreening then
 * runs ScreeningLoop on a worker thread, which handles one chip per pass: wait for it, write and
 * verify three config registers, then stream X/Y frames through a registered data callback until
 * four AngleTracker instances have captured twice. CalculateResult and JudgeResult turn the
 * captured peaks into a result row and update the pass/fail counters. Every log message goes both
 * to the capped LogItems list and to a JSON-lines file, which ExportReport reads back for the
 * current session. Navigation, firmware-update and mode-sync events cancel or resume this work
 * through the shared ReadChipIDResetEvent and the context's Enable/Disable calls.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common.Models;
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace NordaRen.ViewModels
{
    /// <summary>
    /// GALMEZO5701芯片筛选界面视图模型
    /// </summary>
    public class GALMEZO5701ScreeningViewModel : BindableBase, IDisposable, INavigationAware
    {
        /// <summary>
        /// Process-wide context from GetInstance; every register read/write, chip-ID poll, mode
        /// change and data-callback registration in this class goes through it.
        /// </summary>
        private readonly GALMEZO5791Context _galmezo5791Context;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Created fresh by each StartScreening; cancelled by StopScreening, OnNavigatedFrom, a
        /// firmware-update preparation and Dispose.
        /// </summary>
        private CancellationTokenSource? _screeningCts;
        /// <summary>
        /// Written by Retest on the UI thread and read by the worker loop, hence volatile. While
        /// true, ScreeningLoop skips the chip-insertion wait and WaitForChipRemove returns at once.
        /// </summary>
        private volatile bool _retestRequested;
        /// <summary>
        /// Guards the round counter, plane-field extremes and trackers, which CollectAndAnalyze
        /// resets on the worker thread and ProcessAngleData updates from the data callback.
        /// </summary>
        private readonly object _angleTrackLock = new();
        /// <summary>
        /// Counts rounds in which all four trackers reached Captured; ProcessAngleData ends a
        /// measurement when this reaches 2.
        /// </summary>
        private int _completedRounds;
        /// <summary>
        /// Running minimum and maximum of the plane field over the whole measurement, across both
        /// rounds. They start at double.MaxValue and double.MinValue so the first valid frame sets
        /// both, and JudgeResult compares these unrounded values.
        /// </summary>
        private double _planeFieldCollectedMin;
        private double _planeFieldCollectedMax;
        /// <summary>
        /// Order matters: ProcessAngleData selects X or Y by array index (0 and 2 track X, 1 and 3
        /// track Y), while CalculateResult maps results by TargetAngle.
        /// </summary>
        private readonly AngleTracker[] _angleTrackers = {
            new(0), new(90), new(180), new(270)
        };

        /// <summary>
        /// Last chip number handed out. It is pre-incremented, so the first chip is #1, and
        /// ClearResults resets it.
        /// </summary>
        private int _nextIndex;
        /// <summary>
        /// When above zero, the next test reuses this number instead of taking a new one. Retest
        /// sets it, and so does a failed init or collection, so a repeated attempt keeps the chip's
        /// number.
        /// </summary>
        private int _retestIndex;
        /// <summary>
        /// Number of the chip being measured; JudgeResult stamps it into the result row.
        /// </summary>
        private int _currentTestIndex;
        /// <summary>
        /// Set by StartScreening; ExportReport includes only file log entries at or after it.
        /// Before any session it is DateTime.MinValue, so every entry passes the filter.
        /// </summary>
        private DateTime _sessionStartTime;
        /// <summary>
        /// Append-only JSON-lines file: AddLogItem writes one serialized LogEntryDto per line, and
        /// the file keeps entries from earlier sessions.
        /// </summary>
        private static readonly string _logFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Config", "GALMEZO5701_ScreeningLog.jsonl");
        /// <summary>
        /// Holds only the path of the last exported or imported limits file. SaveConfigFilePath
        /// writes it and LoadLastConfigAndApply reads it.
        /// </summary>
        private static readonly string _configPathFile = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Config", "GALMEZO5701_ConfigPath.json");

        /// <summary>
        /// DataCallback存储，用于注销
        /// </summary>
        private Action<byte[]>? _dataCallback;
        /// <summary>
        /// 标记当前是否为活跃视图，防止未激活时响应事件
        /// </summary>
        private bool _isCurrentView;
        /// <summary>
        /// 当前采集轮次的通道掩码，用于数据回调验证
        /// </summary>
        private byte _currentSelMask;
        /// <summary>
        /// 状态字节验证连续失败计数，用于检测通信异常
        /// </summary>
        private int _statusErrorCount;
        /// <summary>
        /// Once this many consecutive frames fail the status-byte check, the callback ends the
        /// measurement without a result.
        /// </summary>
        private const int MaxStatusErrors = 10;
        /// <summary>
        /// 平面磁场连续无效帧计数（用于检测START_TEST脉冲残留导致的异常数据）
        /// </summary>
        private int _invalidFrameCount;
        /// <summary>
        /// 平面磁场最大合理阈值（超过此值视为异常数据：磁场极强或坐标值接近溢出）
        /// </summary>
        private const double MaxValidPlaneField = 10000.0;
        /// <summary>
        /// 触发重新采集前允许的连续无效帧数
        /// </summary>
        private const int MaxConsecutiveInvalidFrames = 20;

        /// <summary>
        /// 日志条目最大数量（UI显示上限）
        /// </summary>
        private const int MaxLogItems = 200;
        /// <summary>
        /// 日志批量删除数量（超过上限时一次性删除的条数）
        /// </summary>
        private const int LogTrimCount = 100;

        /// <summary>
        /// 最后一次加载/导出的配置文件路径
        /// </summary>
        private string? _lastConfigFilePath;

        #region 确认判定参数绑定

        private bool _isScreening;
        /// <summary>
        /// The setter keeps IsNotScreening as its inverse. Both screening commands observe this
        /// property, so their CanExecute is re-evaluated whenever it changes.
        /// </summary>
        public bool IsScreening
        {
            get => _isScreening;
            set
            {
                if (SetProperty(ref _isScreening, value))
                    IsNotScreening = !value;
            }
        }

        /// <summary>
        /// Starts true to match IsScreening starting false.
        /// </summary>
        private bool _isNotScreening = true;
        public bool IsNotScreening
        {
            get => _isNotScreening;
            set => SetProperty(ref _isNotScreening, value);
        }

        /// <summary>
        /// This and the following limits are inclusive bounds that JudgeResult reads at judgement
        /// time, so an edit made during a session applies to the next chip judged. The constructor
        /// sets defaults that LoadLastConfigAndApply may replace.
        /// </summary>
        private double _gainMin;
        /// <summary>
        /// Gain最小值
        /// </summary>
        public double GainMin
        {
            get => _gainMin;
            set => SetProperty(ref _gainMin, value);
        }

        private double _gainMax;
        /// <summary>
        /// Gain最大值
        /// </summary>
        public double GainMax
        {
            get => _gainMax;
            set => SetProperty(ref _gainMax, value);
        }

        private double _offsetMin;
        /// <summary>
        /// Offset最小值
        /// </summary>
        public double OffsetMin
        {
            get => _offsetMin;
            set => SetProperty(ref _offsetMin, value);
        }

        private double _offsetMax;
        /// <summary>
        /// Offset最大值
        /// </summary>
        public double OffsetMax
        {
            get => _offsetMax;
            set => SetProperty(ref _offsetMax, value);
        }

        /// <summary>
        /// Both collected extremes must fall inside the plane-field limits: the minimum seen must
        /// be at least PlaneFieldMin and the maximum seen at most PlaneFieldMax.
        /// </summary>
        private double _planeFieldMin;
        /// <summary>
        /// 判定条件最小平面磁场
        /// </summary>
        public double PlaneFieldMin
        {
            get => _planeFieldMin;
            set => SetProperty(ref _planeFieldMin, value);
        }

        private double _planeFieldMax;
        /// <summary>
        /// 判定条件最大平面磁场
        /// </summary>
        public double PlaneFieldMax
        {
            get => _planeFieldMax;
            set => SetProperty(ref _planeFieldMax, value);
        }
        #endregion

        #region 筛选状态显示

        /// <summary>
        /// Written from the worker thread through UpdateStatus, which uses BeginInvoke, and from
        /// JudgeResult inside a dispatcher call.
        /// </summary>
        private string _screeningStatus = "就绪";
        public string ScreeningStatus { get => _screeningStatus; set => SetProperty(ref _screeningStatus, value); }

        private System.Windows.Media.Brush _screeningStatusColor = System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush ScreeningStatusColor { get => _screeningStatusColor; set => SetProperty(ref _screeningStatusColor, value); }

        /// <summary>
        /// The live readout properties from here to CurrentPlaneField are refreshed for each
        /// accepted frame via BeginInvoke and rounded to one decimal.
        /// </summary>
        private double _currentAngle;
        public double CurrentAngle { get => _currentAngle; set => SetProperty(ref _currentAngle, value); }

        private double _currentXMag;
        public double CurrentXMag { get => _currentXMag; set => SetProperty(ref _currentXMag, value); }

        private double _currentYMag;
        public double CurrentYMag { get => _currentYMag; set => SetProperty(ref _currentYMag, value); }

        private double _currentPlaneField;
        public double CurrentPlaneField { get => _currentPlaneField; set => SetProperty(ref _currentPlaneField, value); }

        /// <summary>
        /// Changed by WaitForChip to the connected text, by WaitForChipRemove to the removed text,
        /// and by OnSCBModeSync.
        /// </summary>
        private string _chipConnectionStatus = "未检测";
        public string ChipConnectionStatus { get => _chipConnectionStatus; set => SetProperty(ref _chipConnectionStatus, value); }

        private string _collectionProgress = "等待开始";
        public string CollectionProgress { get => _collectionProgress; set => SetProperty(ref _collectionProgress, value); }

        /// <summary>
        /// Shown in the view and kept equal to _lastConfigFilePath after every successful export,
        /// import or automatic load.
        /// </summary>
        private string? _configFilePath;
        public string? ConfigFilePath
        {
            get => _configFilePath;
            set => SetProperty(ref _configFilePath, value);
        }

        /// <summary>
        /// 当前测试的芯片ID（用于结果记录）
        /// </summary>
        private string _currentChipId = "";
        #endregion

        #region 统计
        /// <summary>
        /// JudgeResult and Retest set this total to ScreeningResults.Count instead of incrementing
        /// it, so after a retest replaces a row the total still equals the number of rows shown.
        /// </summary>
        private int _totalTestedCount;
        public int TotalTestedCount { get => _totalTestedCount; set => SetProperty(ref _totalTestedCount, value); }

        private int _passedCount;
        public int PassedCount { get => _passedCount; set => SetProperty(ref _passedCount, value); }

        private int _failedCount;
        public int FailedCount { get => _failedCount; set => SetProperty(ref _failedCount, value); }
        #endregion

        #region 集合
        /// <summary>
        /// Changed only inside dispatcher calls in AddLogItem and ClearLog, and capped by
        /// MaxLogItems.
        /// </summary>
        public ObservableCollection<TestLogItem> LogItems { get; }
        /// <summary>
        /// Newest first, because JudgeResult inserts at index 0.
        /// </summary>
        public ObservableCollection<GALMEZO5701ScreeningResult> ScreeningResults { get; }
        #endregion

        #region 命令
        /// <summary>
        /// Start is enabled only while not screening and Stop only while screening; both re-query
        /// through ObservesProperty.
        /// </summary>
        public DelegateCommand StartScreeningCommand { get; }
        public DelegateCommand StopScreeningCommand { get; }
        public DelegateCommand ClearLogCommand { get; }
        public DelegateCommand ClearResultsCommand { get; }
        public DelegateCommand ExportConfigCommand { get; }
        public DelegateCommand ImportConfigCommand { get; }
        public DelegateCommand ExportReportCommand { get; }
        /// <summary>
        /// Receives the result row to remeasure.
        /// </summary>
        public DelegateCommand<GALMEZO5701ScreeningResult> RetestCommand { get; }
        #endregion

        #region 构造与生命周期
        /// <summary>
        /// Subscribes to firmware-update and mode-sync events here; Dispose is the place that
        /// unsubscribes them.
        /// </summary>
        public GALMEZO5701ScreeningViewModel(IEventAggregator eventAggregator)
        {
            _galmezo5791Context = GALMEZO5791Context.GetInstance();
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<FirmwareUpdateEvent>().Subscribe(OnFirmwareUpdate);
            _eventAggregator.GetEvent<SCBModeSyncEvent>().Subscribe(OnSCBModeSync);

            LogItems = new ObservableCollection<TestLogItem>();
            ScreeningResults = new ObservableCollection<GALMEZO5701ScreeningResult>();

            StartScreeningCommand = new DelegateCommand(StartScreening, CanStartScreening)
                .ObservesProperty(() => IsScreening);
            StopScreeningCommand = new DelegateCommand(StopScreening, CanStopScreening)
                .ObservesProperty(() => IsScreening);
            ClearLogCommand = new DelegateCommand(ClearLog);
            ClearResultsCommand = new DelegateCommand(ClearResults);
            ExportConfigCommand = new DelegateCommand(ExportConfig);
            ImportConfigCommand = new DelegateCommand(ImportConfig);
            ExportReportCommand = new DelegateCommand(ExportReport);
            RetestCommand = new DelegateCommand<GALMEZO5701ScreeningResult>(Retest);

            // Default limits: gain 0.9 to 1.1, offset -30 to 30, plane field 600 to 800. A saved
            // config replaces them when the view is navigated to.
            GainMin = 0.9;
            GainMax = 1.1;
            OffsetMin = -30;
            OffsetMax = 30;
            PlaneFieldMin = 600;
            PlaneFieldMax = 800;
            ScreeningStatus = "就绪";
            ScreeningStatusColor = System.Windows.Media.Brushes.Gray;
            CurrentAngle = 0;
            CurrentXMag = 0;
            CurrentYMag = 0;
            ChipConnectionStatus = "未检测";
            CollectionProgress = "等待开始";
            TotalTestedCount = 0;
            PassedCount = 0;
            FailedCount = 0;

            AddLogItem(LogLevel.Info, "GALMEZO5701 芯片筛选界面已就绪");
        }

        /// <summary>
        /// Ordered hand-over from the main window's scan to this view: block the scan, enable the
        /// chip mode, mark the main window status, then load limits. All of this runs on the
        /// navigation thread.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _isCurrentView = true;

            // 阻止扫描线程：重置事件为未触发，阻止读取ID和磁场数据
            MainWindowViewModel.ReadChipIDResetEvent?.Reset();

            // Waits 100 ms between blocking the scan and sending Enable. OnFirmwareUpdate repeats
            // the same order when it re-enables.
            Thread.Sleep(100);

            // 执行Enable握手（只发Enable，不Disable）
            if (!_galmezo5791Context.GALMEZO5701_Enable())
            {
                // On Enable failure the scan is released again and no limits are loaded, but
                // _isCurrentView stays true, so the event handlers still respond.
                AddLogItem(LogLevel.Error, "GALMEZO5701 Enable 失败");
                MainWindowViewModel.ReadChipIDResetEvent?.Set();
                return;
            }

            // Enable成功后，标记KTH5701模式激活
            UpdateMainWindowChipStatus(true);

            // 加载上次保存的配置文件并应用参数到界面
            LoadLastConfigAndApply();
        }

        /// <summary>
        /// Reverses OnNavigatedTo: stop any session, detach the data callback, disable the chip
        /// mode, release the scan, then reset the main window status.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _isCurrentView = false;
            // Cancel only requests a stop; the worker loop ends on its own, and StartScreening's
            // finally block unregisters the callback a second time.
            _screeningCts?.Cancel();
            // 始终注销回调，防止筛选未启动时回调仍残留
            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _dataCallback = null;
            // 执行Disable握手（只发Disable，不Enable）
            _galmezo5791Context.GALMEZO5701_Disable();
            // 离开KTH5701界面时恢复扫描线程
            MainWindowViewModel.ReadChipIDResetEvent?.Set();
            // 标记KTH5701模式断开
            UpdateMainWindowChipStatus(false);
        }

        /// <summary>
        /// The same instance is always reused for this region, so counters, results and logs
        /// survive navigation.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        #endregion

        #region 命令处理
        /// <summary>
        /// Only one session can run at a time; StartScreening also checks IsScreening itself.
        /// </summary>
        private bool CanStartScreening() => !IsScreening;
        private bool CanStopScreening() => IsScreening;

        /// <summary>
        /// Clears only the on-screen list; the JSON-lines log file and the report's log section are
        /// left as they are.
        /// </summary>
        private void ClearLog()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => LogItems.Clear());
        }

        /// <summary>
        /// Resets numbering as well, so the next chip measured is #1 again and any pending retest
        /// number is dropped.
        /// </summary>
        private void ClearResults()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ScreeningResults.Clear();
                _nextIndex = 0;
                _retestIndex = 0;
                TotalTestedCount = 0;
                PassedCount = 0;
                FailedCount = 0;
            });
            AddLogItem(LogLevel.Info, "筛选结果已清空");
        }

        /// <summary>
        /// 导出筛选参数配置为JSON文件
        /// </summary>
        private void ExportConfig()
        {
            // Any exception from the dialog, serialization or file write is logged and shown in a
            // message box, and the in-memory limits stay unchanged.
            try
            {
                var config = new GALMEZO5701ScreeningConfig
                {
                    GainMin = GainMin,
                    GainMax = GainMax,
                    OffsetMin = OffsetMin,
                    OffsetMax = OffsetMax,
                    PlaneFieldMin = PlaneFieldMin,
                    PlaneFieldMax = PlaneFieldMax
                };

                // The dialog starts in the folder of the last used config file, or in the Config
                // folder under the application directory when none is known.
                string initialDir = !string.IsNullOrEmpty(_lastConfigFilePath)
                    ? Path.GetDirectoryName(_lastConfigFilePath)!
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    InitialDirectory = initialDir,
                    Filter = "JSON文件(*.json)|*.json",
                    RestoreDirectory = true,
                    Title = "导出筛选参数配置",
                    FileName = "GALMEZO5701_ScreeningConfig.json"
                };

                if (dialog.ShowDialog() == true)
                {
                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    };
                    string json = System.Text.Json.JsonSerializer.Serialize(config, options);
                    File.WriteAllText(dialog.FileName, json, System.Text.Encoding.UTF8);

                    // 保存配置文件路径
                    _lastConfigFilePath = dialog.FileName;
                    // Recording the path lets the next navigation to this view reload the same
                    // file automatically.
                    ConfigFilePath = dialog.FileName;
                    SaveConfigFilePath();

                    AddLogItem(LogLevel.Info, $"筛选参数已导出到: {dialog.FileName}");
                    System.Windows.MessageBox.Show($"配置已导出到:\n{dialog.FileName}", "导出成功",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"导出配置失败: {ex.Message}");
                System.Windows.MessageBox.Show($"导出配置失败: {ex.Message}", "导出错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 从JSON文件导入筛选参数配置
        /// </summary>
        private void ImportConfig()
        {
            try
            {
                string initialDir = !string.IsNullOrEmpty(_lastConfigFilePath)
                    ? Path.GetDirectoryName(_lastConfigFilePath)!
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    InitialDirectory = initialDir,
                    Filter = "JSON文件(*.json)|*.json",
                    RestoreDirectory = true,
                    Title = "导入筛选参数配置"
                };

                if (dialog.ShowDialog() == true)
                {
                    string json = File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8);
                    // A null result happens only for a literal JSON null; malformed JSON throws
                    // and is reported by the catch block below.
                    var config = System.Text.Json.JsonSerializer.Deserialize<GALMEZO5701ScreeningConfig>(json);

                    if (config != null)
                    {
                        GainMin = config.GainMin;
                        GainMax = config.GainMax;
                        OffsetMin = config.OffsetMin;
                        OffsetMax = config.OffsetMax;
                        PlaneFieldMin = config.PlaneFieldMin;
                        PlaneFieldMax = config.PlaneFieldMax;

                        // 保存配置文件路径
                        _lastConfigFilePath = dialog.FileName;
                        ConfigFilePath = dialog.FileName;
                        SaveConfigFilePath();

                        AddLogItem(LogLevel.Info, $"筛选参数已从文件导入: {dialog.FileName}");
                        AddLogItem(LogLevel.Info, $"Gain: {GainMin:F2}~{GainMax:F2}, Offset: {OffsetMin:F0}~{OffsetMax:F0}, 平面磁场: {PlaneFieldMin:F0}~{PlaneFieldMax:F0}");
                    }
                    else
                    {
                        AddLogItem(LogLevel.Error, "配置文件解析失败，内容为空");
                        System.Windows.MessageBox.Show("配置文件解析失败，内容为空", "错误", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"导入配置失败: {ex.Message}");
                System.Windows.MessageBox.Show($"导入配置失败: {ex.Message}", "导入错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 导出筛选结果为HTML报告
        /// </summary>
        private void ExportReport()
        {
            try
            {
                // The report needs at least one row; with none, the user is told and no file
                // dialog appears.
                if (ScreeningResults.Count == 0)
                {
                    System.Windows.MessageBox.Show("暂无筛选结果可导出", "提示", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Unlike the config dialogs, this one falls back to the desktop.
                string initialDir = !string.IsNullOrEmpty(_lastConfigFilePath)
                    ? Path.GetDirectoryName(_lastConfigFilePath)!
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "导出筛选报告",
                    Filter = "HTML文件 (*.html)|*.html",
                    DefaultExt = "html",
                    InitialDirectory = initialDir,
                    FileName = $"GALMEZO5701_筛选报告_{DateTime.Now:yyyyMMdd_HHmmss}.html"
                };

                if (dialog.ShowDialog() != true) return;

                // Counters are copied once for the summary. The pass rate is pass / total × 100,
                // for example 7 of 8 gives 87.5, and it is 0 when the total is 0.
                int pass = PassedCount, fail = FailedCount, total = TotalTestedCount;
                double rate = total > 0 ? (double)pass / total * 100.0 : 0;

                var sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
                sb.AppendLine("<title>GALMEZO5701 芯片筛选报告</title>");
                sb.AppendLine("<style>");
                sb.AppendLine("body{font-family:'Microsoft YaHei',Arial,sans-serif;margin:20px;color:#333;}");
                sb.AppendLine("h1{color:#1976D2;border-bottom:2px solid #1976D2;padding-bottom:8px;}");
                sb.AppendLine(".summary{display:flex;gap:20px;margin:15px 0;}");
                sb.AppendLine(".summary-item{background:#f5f5f5;border-radius:8px;padding:15px 25px;text-align:center;}");
                sb.AppendLine(".summary-item .num{font-size:28px;font-weight:bold;}");
                sb.AppendLine(".pass .num{color:#388E3C;}.fail .num{color:#D32F2F;}.total .num{color:#1976D2;}");
                sb.AppendLine(".summary-item .label{font-size:12px;color:#757575;margin-top:4px;}");
                sb.AppendLine("table{width:100%;border-collapse:collapse;margin-top:15px;}");
                sb.AppendLine("th{background:#1976D2;color:white;padding:10px 12px;text-align:center;font-size:14px;}");
                sb.AppendLine("td{padding:8px 12px;text-align:center;border-bottom:1px solid #e0e0e0;font-size:13px;}");
                sb.AppendLine("tr:hover{background:#f5f5f5;}");
                sb.AppendLine("tr.pass{background:#F1F8E9;}tr.fail{background:#FFF3F0;}");
                sb.AppendLine(".footer{margin-top:20px;font-size:12px;color:#9e9e9e;}");
                sb.AppendLine(".log-container{background:#fafafa;border:1px solid #e0e0e0;border-radius:4px;padding:10px;max-height:400px;overflow-y:auto;font-family:Consolas,monospace;}");
                sb.AppendLine(".log-item{padding:2px 0;font-size:12px;border-bottom:1px solid #f0f0f0;}");
                sb.AppendLine(".log-time{color:#9e9e9e;margin-right:8px;}");
                sb.AppendLine("</style></head><body>");
                sb.AppendLine("<h1>GALMEZO5701 芯片筛选报告</h1>");
                sb.AppendLine($"<p>报告生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
                sb.AppendLine($"<p>判定条件: Gain {GainMin:F2}~{GainMax:F2} | Offset {OffsetMin:F0}~{OffsetMax:F0} | 平面磁场 {PlaneFieldMin:F0}~{PlaneFieldMax:F0}</p>");

                sb.AppendLine("<div class=\"summary\">");
                sb.AppendLine($"<div class=\"summary-item total\"><div class=\"num\">{total}</div><div class=\"label\">总数</div></div>");
                sb.AppendLine($"<div class=\"summary-item pass\"><div class=\"num\">{pass}</div><div class=\"label\">合格</div></div>");
                sb.AppendLine($"<div class=\"summary-item fail\"><div class=\"num\">{fail}</div><div class=\"label\">不合格</div></div>");
                sb.AppendLine($"<div class=\"summary-item\"><div class=\"num\">{rate:F1}%</div><div class=\"label\">合格率</div></div>");
                sb.AppendLine("</div>");

                sb.AppendLine("<table><tr><th>序号</th><th>时间</th><th>Gain比值</th><th>X偏移</th><th>Y偏移</th><th>平面磁场</th><th>Gain判定</th><th>Offset判定</th><th>磁场判定</th><th>结果</th></tr>");

                // Rows are stored newest first, so walking backwards lists them oldest first. A
                // retested chip was reinserted at the top and therefore appears at the end.
                for (int i = ScreeningResults.Count - 1; i >= 0; i--)
                {
                    var r = ScreeningResults[i];
                    string rowClass = r.IsQualified ? "pass" : "fail";
                    sb.AppendLine($"<tr class=\"{rowClass}\">");
                    sb.AppendLine($"<td>{r.Index}</td><td>{r.TestTime:yyyy-MM-dd HH:mm:ss}</td>");
                    sb.AppendLine($"<td>{r.GainRatio:F4}</td><td>{r.XOffset:F0}</td><td>{r.YOffset:F0}</td>");
                    // This column shows the plane-field range collected for the chip, not the
                    // limits.
                    sb.AppendLine($"<td>{r.PlaneFieldMin:F1}~{r.PlaneFieldMax:F1}</td>");
                    sb.AppendLine($"<td>{(r.IsGainPass ? "✓" : "✗")}</td>");
                    sb.AppendLine($"<td>{(r.IsOffsetPass ? "✓" : "✗")}</td>");
                    sb.AppendLine($"<td>{(r.IsPlaneFieldPass ? "✓" : "✗")}</td>");
                    sb.AppendLine($"<td>{(r.IsQualified ? "合格" : "不合格")}</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine("</table>");

                sb.AppendLine("<h2 style=\"margin-top:25px;\">筛选日志</h2>");
                sb.AppendLine("<div class=\"log-container\">");
                // The log section is rebuilt from the file rather than from LogItems, so it still
                // contains messages trimmed from the screen. Blank or unparsable lines are
                // skipped.
                if (File.Exists(_logFilePath))
                {
                    var lines = File.ReadAllLines(_logFilePath, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var dto = System.Text.Json.JsonSerializer.Deserialize<LogEntryDto>(line);
                            // Keeps only entries written since the current session started, and
                            // message text is HTML-encoded before output.
                            if (dto == null || dto.Timestamp < _sessionStartTime) continue;
                            string color = dto.Level switch
                            {
                                LogLevel.Error => "#D32F2F",
                                LogLevel.Warning => "#E65100",
                                LogLevel.Success => "#388E3C",
                                _ => "#616161"
                            };
                            sb.AppendLine($"<div class=\"log-item\"><span class=\"log-time\">{dto.Timestamp:yyyy-MM-dd HH:mm:ss.fff}</span><span class=\"log-msg\" style=\"color:{color}\">{System.Net.WebUtility.HtmlEncode(dto.Message)}</span></div>");
                        }
                        catch { }
                    }
                }
                sb.AppendLine("</div>");

                sb.AppendLine("<div class=\"footer\">NordaRen 生成</div>");
                sb.AppendLine("</body></html>");

                File.WriteAllText(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                AddLogItem(LogLevel.Success, $"筛选报告已导出: {dialog.FileName}");

                var result = System.Windows.MessageBox.Show("筛选报告已生成，是否立即打开？", "导出成功",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the report with whatever program is registered for
                    // .html files.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"导出报告失败: {ex.Message}");
                System.Windows.MessageBox.Show($"导出报告失败: {ex.Message}", "错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 保存配置文件路径到本地配置文件
        /// </summary>
        private void SaveConfigFilePath()
        {
            try
            {
                // The property name must stay ConfigFilePath, because LoadLastConfigAndApply looks
                // up exactly that name. Any write failure is ignored.
                var config = new { ConfigFilePath = _lastConfigFilePath };
                string json = System.Text.Json.JsonSerializer.Serialize(config);
                string? dir = Path.GetDirectoryName(_configPathFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                File.WriteAllText(_configPathFile, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 从本地配置文件加载上次使用的文件路径并自动加载
        /// </summary>
        private void LoadLastConfigAndApply()
        {
            // Any missing file, missing property, empty or stale path, or unreadable JSON ends the
            // method silently and leaves the current limits in place.
            try
            {
                if (!File.Exists(_configPathFile)) return;
                string json = File.ReadAllText(_configPathFile);
                var jsonDoc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                if (!jsonDoc.TryGetProperty("ConfigFilePath", out var pathElement)) return;
                string? filePath = pathElement.GetString();
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

                string content = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                var config = System.Text.Json.JsonSerializer.Deserialize<GALMEZO5701ScreeningConfig>(content);
                if (config == null) return;

                GainMin = config.GainMin;
                GainMax = config.GainMax;
                OffsetMin = config.OffsetMin;
                OffsetMax = config.OffsetMax;
                PlaneFieldMin = config.PlaneFieldMin;
                PlaneFieldMax = config.PlaneFieldMax;

                _lastConfigFilePath = filePath;
                ConfigFilePath = filePath;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 重测指定筛选结果
        /// </summary>
        private void Retest(GALMEZO5701ScreeningResult result)
        {
            // Works whether or not a session is running. If none is running, the flag and number
            // stay set, so the next StartScreening skips the chip wait and measures under this
            // number first.
            if (result == null) return;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Only a successful removal undoes that row's counter. Clicking Retest on a row
                // already removed still sets the flag, but the counters are left alone.
                if (ScreeningResults.Remove(result))
                {
                    // The remeasured chip keeps its original number instead of taking a new one.
                    _retestIndex = result.Index;
                    TotalTestedCount = ScreeningResults.Count;
                    if (result.IsQualified) PassedCount--;
                    else FailedCount--;
                }
            });
            _retestRequested = true;
            AddLogItem(LogLevel.Warning, "收到重测请求，即将重新采集");
        }
        #endregion

        #region 测试流程
        /// <summary>
        /// async void, because it is a command handler. The loop runs on a thread-pool thread, and
        /// the finally block restores the idle state however the loop ends.
        /// </summary>
        private async void StartScreening()
        {
            if (IsScreening) return;

            _screeningCts = new CancellationTokenSource();
            IsScreening = true;
            ScreeningStatus = "筛选中...";
            ScreeningStatusColor = System.Windows.Media.Brushes.Orange;

            // Marks where ExportReport's log section begins.
            _sessionStartTime = DateTime.Now;

            AddLogItem(LogLevel.Info, "开始 GALMEZO5701 芯片筛选");
            AddLogItem(LogLevel.Info, $"Gain范围: {GainMin:F2} ~ {GainMax:F2}, Offset范围: {OffsetMin:F0} ~ {OffsetMax:F0}, 平面磁场范围: {PlaneFieldMin:F0} ~ {PlaneFieldMax:F0}");

            try
            {
                // Cancellation raised through ThrowIfCancellationRequested or Wait(ct) arrives
                // here as OperationCanceledException and is logged as a user cancel. If the loop
                // sees cancellation through its while condition instead, it returns normally
                // without that message.
                await Task.Run(() => ScreeningLoop(_screeningCts.Token));
            }
            catch (OperationCanceledException)
            {
                AddLogItem(LogLevel.Warning, "筛选被用户取消");
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"筛选异常: {ex.Message}");
            }
            finally
            {
                // The callback is unregistered here as well, in case the loop ended through an
                // exception before CollectAndAnalyze could clean up.
                _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                _dataCallback = null;
                IsScreening = false;
                ScreeningStatus = "已停止";
                ScreeningStatusColor = System.Windows.Media.Brushes.Gray;
                AddLogItem(LogLevel.Info, "筛选已停止");
            }
        }

        private void StopScreening()
        {
            _screeningCts?.Cancel();
            AddLogItem(LogLevel.Warning, "用户请求停止筛选");
        }

        /// <summary>
        /// One pass per chip: wait for it, configure, collect, judge, then wait for removal. A
        /// failed configure or collect goes round again with the same number, and a retest skips
        /// the insertion wait.
        /// </summary>
        private void ScreeningLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // On a retest the insertion wait is skipped and the same chip number is
                    // measured again.
                    if (!_retestRequested)
                    {
                        UpdateStatus("等待芯片插入...", System.Windows.Media.Brushes.DodgerBlue);
                        // WaitForChip returns false only when cancellation is seen by its loop
                        // condition, and the continue then leaves this loop too.
                        if (!WaitForChip(ct))
                            continue;
                    }
                    _retestRequested = false;

                    // Example: with _nextIndex at 5 and no retest, this chip becomes #6; a retest
                    // of #3 uses 3 and leaves _nextIndex at 5.
                    _currentTestIndex = _retestIndex > 0 ? _retestIndex : ++_nextIndex;
                    _retestIndex = 0;
                    AddLogItem(LogLevel.Info, $"开始测试芯片 #{_currentTestIndex}");

                    UpdateStatus("初始配置中...", System.Windows.Media.Brushes.DodgerBlue);
                    if (!InitConfig())
                    {
                        // Keeping the number means the next pass, which goes back through
                        // WaitForChip, tests under the same number.
                        _retestIndex = _currentTestIndex;
                        continue;
                    }

                    UpdateStatus("采集中, 请旋转磁铁...", System.Windows.Media.Brushes.DodgerBlue);
                    var result = CollectAndAnalyze(ct);
                    if (result == null)
                    {
                        // A null result comes from a failed continuous start, too many bad status
                        // bytes or too many invalid frames, and the same number is kept for the
                        // next attempt.
                        _retestIndex = _currentTestIndex;
                        continue;
                    }

                    JudgeResult(result);

                    // A Retest clicked while this chip was being measured skips the removal wait,
                    // so the next pass remeasures at once.
                    if (_retestRequested)
                    {
                        AddLogItem(LogLevel.Warning, "收到重测请求，准备重新采集");
                        continue;
                    }

                    UpdateStatus("请移除芯片...", System.Windows.Media.Brushes.DodgerBlue);
                    WaitForChipRemove(ct);

                    AddLogItem(LogLevel.Info, "等待下一颗芯片...");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so StartScreening can report it. Any other
                    // exception is logged and the loop continues after 500 ms; a chip number
                    // already taken stays used.
                    throw;
                }
                catch (Exception ex)
                {
                    AddLogItem(LogLevel.Error, $"筛选循环异常: {ex.Message}");
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// A chip counts as present only after two successful ID reads 300 ms apart, and the ID is
        /// taken from the second read. It is formatted as four hex digits, for example 26 becomes
        /// 0x001A. Exceptions from a read count as no chip.
        /// </summary>
        private bool WaitForChip(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    ushort chipId = 0;
                    if (_galmezo5791Context.GALMEZO5701_ReadChipId(ref chipId))
                    {
                        Thread.Sleep(300);
                        ct.ThrowIfCancellationRequested();

                        ushort confirmedChipId = 0;
                        if (_galmezo5791Context.GALMEZO5701_ReadChipId(ref confirmedChipId))
                        {
                            _currentChipId = $"0x{confirmedChipId:X4}";
                            UpdateChipConnectionStatus("已连接");
                            AddLogItem(LogLevel.Info, "检测到芯片");
                            return true;
                        }
                    }
                }
                catch { }

                // Cancellation is checked between polls so Stop takes effect within about 200 ms.
                ct.ThrowIfCancellationRequested();
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Puts the chip into Idle, waits 10 ms, then writes and reads back three registers in
        /// order. It stops at the first failure, and the caller's next pass retries the whole
        /// sequence.
        /// </summary>
        private bool InitConfig()
        {
            try
            {
                if (!_galmezo5791Context.GALMEZO5701_Idle())
                {
                    AddLogItem(LogLevel.Error, "进入Idle模式失败");
                    return false;
                }

                Thread.Sleep(10);

                // The register values are written exactly as given, and each must read back
                // unchanged.
                if (!WriteAndVerifyReg(Register_ADD_GALMEZO5701.CONFIG1, 0x04B1)) return false;
                if (!WriteAndVerifyReg(Register_ADD_GALMEZO5701.CONFIG2, 0x0180)) return false;
                if (!WriteAndVerifyReg(Register_ADD_GALMEZO5701.CONFIG3, 0x0000)) return false;

                AddLogItem(LogLevel.Info, "芯片初始配置完成");
                return true;
            }
            catch (Exception ex)
            {
                AddLogItem(LogLevel.Error, $"初始配置异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes a register, waits 5 ms, reads it back and requires an exact match. A failed
        /// write, a failed read or a mismatch all log the same message and return false, and there
        /// is no retry inside this method.
        /// </summary>
        private bool WriteAndVerifyReg(Register_ADD_GALMEZO5701 reg, ushort expectedValue)
        {
            if (!_galmezo5791Context.GALMEZO5701_WriteReg((byte)reg, expectedValue))
            {
                AddLogItem(LogLevel.Error, "配置失败，正在重试");
                return false;
            }

            Thread.Sleep(5);

            ushort readBack = 0;
            if (!_galmezo5791Context.GALMEZO5701_ReadReg((byte)reg, ref readBack))
            {
                AddLogItem(LogLevel.Error, "配置失败，正在重试");
                return false;
            }

            if (readBack != expectedValue)
            {
                AddLogItem(LogLevel.Error, "配置失败，正在重试");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets the trackers, registers a callback, starts continuous X/Y sampling and blocks
        /// until the callback signals completion or an abort. It always tries to unregister and
        /// return the chip to Idle afterwards, including on cancellation. The result is null on
        /// abort.
        /// </summary>
        private GALMEZO5701ScreeningResult? CollectAndAnalyze(CancellationToken ct)
        {
            // Reset happens under the lock before the callback is registered, so the first frame
            // sees clean state.
            lock (_angleTrackLock)
            {
                _completedRounds = 0;
                _planeFieldCollectedMin = double.MaxValue;
                _planeFieldCollectedMax = double.MinValue;
                foreach (var t in _angleTrackers)
                    t.Reset();
            }

            // The callback sets this event on success, on 10 consecutive bad status bytes, or on
            // 20 consecutive invalid frames. In the abort cases result is still null.
            using var completeEvent = new ManualResetEventSlim(false);
            GALMEZO5701ScreeningResult? result = null;

            // Runs on the thread the context delivers data on, not the UI thread, so every UI
            // change goes through the dispatcher. Exceptions while decoding a frame are swallowed
            // and that frame is dropped.
            _dataCallback = data =>
            {
                // Frame layout used here: byte 1 is status, bytes 2–3 are X and bytes 4–5 are Y,
                // each high byte first. Shorter frames are ignored.
                if (data == null || data.Length < 6) return;

                // 校验状态字节，确保数据来自当前请求的通道
                byte statusByte = data[1];
                // Bit 7 must be set, and the low four bits must equal the channel mask requested
                // at start; otherwise the frame is dropped and counted.
                bool isDRDYReady = (statusByte & 0x80) != 0;
                byte drdySel = (byte)(statusByte & 0x0F);

                if (!isDRDYReady || drdySel != _currentSelMask)
                {
                    // 状态字节验证失败，丢弃此帧
                    _statusErrorCount++;
                    // Logs the first failure of a run and then every 50th, so a long run does not
                    // flood the log.
                    if (_statusErrorCount == 1 || _statusErrorCount % 50 == 0)
                    {
                        string reason = !isDRDYReady
                            ? "DRDY未就绪"
                            : $"通道掩码不匹配(期望0x{_currentSelMask:X2}, 实际0x{drdySel:X2})";
                        AddLogItem(LogLevel.Warning, $"0xAD状态字节异常: {reason} (连续{_statusErrorCount}次)");
                    }
                    // Signalling with result still null makes the caller treat this as a failed
                    // collection and retry.
                    if (_statusErrorCount >= MaxStatusErrors)
                    {
                        AddLogItem(LogLevel.Error, "芯片通信异常: 状态字节连续验证失败");
                        completeEvent.Set();
                    }
                    return;
                }
                // A good status byte resets the count, so only consecutive failures can end a
                // measurement.
                _statusErrorCount = 0;

                try
                {
                    // Raw values are unsigned and centered at 32768. For example, data[2]=0x81 and
                    // data[3]=0x00 give 33024, so dx = 256.
                    ushort xVal = (ushort)((data[2] << 8) | data[3]);
                    ushort yVal = (ushort)((data[4] << 8) | data[5]);
                    double dx = xVal - 32768.0;
                    double dy = yVal - 32768.0;
                    // The angle is in degrees, folded into [0, 360). For example, dx = 0 and dy =
                    // -100 give -90, which becomes 270.
                    double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    if (angle < 0) angle += 360.0;

                    // The magnitude of the centered X/Y vector can reach about 46341 (32768 × √2),
                    // so the 10000 limit rejects large outliers while normal samples pass.
                    double planeField = Math.Sqrt(dx * dx + dy * dy);

                    // 过滤异常数据帧：平面磁场过高为START_TEST脉冲残留或坐标值接近溢出
                    if (double.IsNaN(planeField) || double.IsInfinity(planeField) || planeField > MaxValidPlaneField)
                    {
                        _invalidFrameCount++;
                        // Twenty invalid frames in a row end the measurement without a result; a
                        // valid frame in between resets the run to zero.
                        if (_invalidFrameCount >= MaxConsecutiveInvalidFrames)
                        {
                            // 连续无效帧过多，强制丢弃当前轮次数据并重新开始
                            AddLogItem(LogLevel.Error, $"连续{_invalidFrameCount}帧异常数据，跳过当前轮次，重新开始");
                            // 设置result=null，外层ScreeningLoop会检测到null后重新开始
                            result = null;
                            completeEvent.Set();
                            return;
                        }
                        // 限制日志输出，每10帧报一次
                        if (_invalidFrameCount == 1 || _invalidFrameCount % 10 == 0)
                        {
                            AddLogItem(LogLevel.Warning, $"过滤异常数据帧: 平面磁场={planeField:F0} (连续{_invalidFrameCount}帧)");
                        }
                        return;
                    }
                    // A valid frame resets the invalid-frame run, so only consecutive invalid
                    // frames can end a measurement.
                    _invalidFrameCount = 0;

                    // BeginInvoke keeps the data callback from waiting for the UI to redraw.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        CurrentAngle = Math.Round(angle, 1);
                        CurrentXMag = Math.Round(dx, 1);
                        CurrentYMag = Math.Round(dy, 1);
                        CurrentPlaneField = Math.Round(planeField, 1);
                    });

                    // True only after the second complete round. The result is built before the
                    // event is set, so the worker sees it once Wait returns.
                    if (ProcessAngleData(angle, dx, dy, planeField))
                    {
                        result = CalculateResult();
                        completeEvent.Set();
                    }
                }
                catch { }
            };

            // Registered before continuous mode is started, so frames arriving right after the
            // start command reach the callback.
            _galmezo5791Context.GALMEZO5701_RegisterDataCallback(_dataCallback);

            // Status bytes are checked against this mask, and the same mask is passed to
            // GALMEZO5701_Continuous.
            _currentSelMask = (byte)(GALMEZO5701_SelMask.X | GALMEZO5701_SelMask.Y);
            _statusErrorCount = 0;
            _invalidFrameCount = 0;
            // If the start command fails, the callback is removed here and null makes the loop
            // retry the same chip number.
            if (!_galmezo5791Context.GALMEZO5701_Continuous(_currentSelMask, 4))
            {
                _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                _dataCallback = null;
                AddLogItem(LogLevel.Error, "启动连续采集失败");
                return null;
            }

            AddLogItem(LogLevel.Info, "连续采集已启动, 请旋转磁铁");

            try
            {
                // There is no timeout: the wait lasts until the magnet has been rotated enough for
                // two rounds, an abort is signalled, or the session is cancelled.
                completeEvent.Wait(ct);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the callback is removed and the chip returned to Idle before the
                // exception is passed on.
                _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                _dataCallback = null;
                _galmezo5791Context.GALMEZO5701_Idle();
                throw;
            }

            // The callback is detached before Idle is sent, so no further frames are processed for
            // this chip.
            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _dataCallback = null;
            _galmezo5791Context.GALMEZO5701_Idle();

            return result;
        }

        /// <summary>
        /// Runs under the lock for each accepted frame. It widens the plane-field extremes, feeds
        /// every tracker not yet captured, and reports when two full rounds are done. State changes
        /// are made inside AngleTracker.ProcessDataPoint.
        /// </summary>
        private bool ProcessAngleData(double angle, double xValue, double yValue, double planeField)
        {
            lock (_angleTrackLock)
            {
                // The extremes include every accepted frame from both rounds, even after some
                // trackers have captured.
                if (planeField < _planeFieldCollectedMin) _planeFieldCollectedMin = planeField;
                if (planeField > _planeFieldCollectedMax) _planeFieldCollectedMax = planeField;

                for (int i = 0; i < _angleTrackers.Length; i++)
                {
                    var tracker = _angleTrackers[i];
                    if (tracker.State == AngleTrackState.Captured)
                        continue;

                    // The 0° and 180° trackers follow X with Y as the secondary value; the 90° and
                    // 270° trackers follow Y with X as the secondary value.
                    double trackValue = (i == 0 || i == 2) ? xValue : yValue;
                    double otherValue = (i == 0 || i == 2) ? yValue : xValue;
                    tracker.ProcessDataPoint(angle, trackValue, otherValue);
                }

                int trackingCount = 0;
                int capturedTotal = 0;
                for (int i = 0; i < _angleTrackers.Length; i++)
                {
                    if (_angleTrackers[i].State == AngleTrackState.Tracking)
                        trackingCount++;
                    if (_angleTrackers[i].State == AngleTrackState.Captured)
                        capturedTotal++;
                }

                string progressStr = $"第{_completedRounds + 1}轮: 已捕获{capturedTotal}/4 追踪中{trackingCount}";
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    CollectionProgress = progressStr;
                });

                // The first time all four are captured, round 1 ends and the trackers restart. The
                // second time, the method returns true. Plane-field extremes are not reset between
                // rounds.
                if (capturedTotal == 4)
                {
                    _completedRounds++;
                    if (_completedRounds >= 2)
                    {
                        AddLogItem(LogLevel.Success, $"采集完成, 已完成{_completedRounds}轮");
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            CollectionProgress = "采集完成!";
                        });
                        return true;
                    }

                    AddLogItem(LogLevel.Info, $"第{_completedRounds}轮采集完成, 继续下一轮...");
                    // Because the trackers restart after round 1, CalculateResult reads the peak
                    // values captured in round 2.
                    foreach (var t in _angleTrackers)
                        t.Reset();
                }

                return false;
            }
        }

        /// <summary>
        /// Reads the four tracker peaks by target angle: 0° is the X maximum, 180° the X minimum,
        /// 90° the Y maximum and 270° the Y minimum. It derives amplitudes, offsets and the Y/X
        /// gain ratio, and judgement is left to JudgeResult.
        /// </summary>
        private GALMEZO5701ScreeningResult CalculateResult()
        {
            double xPeakMax = 0, xPeakMin = 0;
            double yPeakMax = 0, yPeakMin = 0;

            foreach (var t in _angleTrackers)
            {
                if (t.TargetAngle == 0) xPeakMax = t.BestValue;
                else if (t.TargetAngle == 90) yPeakMax = t.BestValue;
                else if (t.TargetAngle == 180) xPeakMin = t.BestValue;
                else if (t.TargetAngle == 270) yPeakMin = t.BestValue;
            }

            // Example: X peaks 700 and -680 give amplitude 690 and offset 10; Y peaks 720 and -700
            // give amplitude 710 and offset 10; the gain is 710 / 690 ≈ 1.0290.
            double xAmplitude = (xPeakMax - xPeakMin) / 2.0;
            double yAmplitude = (yPeakMax - yPeakMin) / 2.0;
            double xOffset = (xPeakMax + xPeakMin) / 2.0;
            double yOffset = (yPeakMax + yPeakMin) / 2.0;
            // The gain is 0 when the X amplitude is not positive, which fails any GainMin above 0.
            double gainRatio = xAmplitude > 0 ? yAmplitude / xAmplitude : 0;
            double maxPlaneField = _planeFieldCollectedMax;
            // Falls back to 0 if no frame ever updated the minimum.
            double minPlaneField = _planeFieldCollectedMin != double.MaxValue ? _planeFieldCollectedMin : 0;

            AddLogItem(LogLevel.Info, $"X振幅={xAmplitude:F1}, Y振幅={yAmplitude:F1}, Gain={gainRatio:F4}");
            AddLogItem(LogLevel.Info, $"X偏移={xOffset:F1}, Y偏移={yOffset:F1}");
            AddLogItem(LogLevel.Info, $"瞬时平面磁场: 最小={minPlaneField:F1}, 最大={maxPlaneField:F1}");

            var result = new GALMEZO5701ScreeningResult
            {
                ChipId = _currentChipId,
                XAmplitude = Math.Round(xAmplitude, 1),
                YAmplitude = Math.Round(yAmplitude, 1),
                XOffset = Math.Round(xOffset, 1),
                YOffset = Math.Round(yOffset, 1),
                GainRatio = Math.Round(gainRatio, 4),
                PlaneFieldMin = Math.Round(minPlaneField, 1),
                PlaneFieldMax = Math.Round(maxPlaneField, 1),
                TestTime = DateTime.Now
            };

            return result;
        }

        /// <summary>
        /// All bounds are inclusive. Offset must pass on both axes. With the default limits, a gain
        /// of 1.0290 and offsets of 10 pass, and a plane-field range of 650–790 passes while
        /// 590–790 fails.
        /// </summary>
        private void JudgeResult(GALMEZO5701ScreeningResult result)
        {
            result.IsGainPass = result.GainRatio >= GainMin && result.GainRatio <= GainMax;
            result.IsOffsetPass = result.XOffset >= OffsetMin && result.XOffset <= OffsetMax &&
                                  result.YOffset >= OffsetMin && result.YOffset <= OffsetMax;
            // Uses the unrounded collected extremes, while the stored and displayed values are
            // rounded to one decimal.
            result.IsPlaneFieldPass = _planeFieldCollectedMin >= PlaneFieldMin &&
                                      _planeFieldCollectedMax <= PlaneFieldMax;
            result.IsQualified = result.IsGainPass && result.IsOffsetPass && result.IsPlaneFieldPass;

            // Invoke, not BeginInvoke, so the row and counters are in place before the worker goes
            // on to wait for removal.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                result.Index = _currentTestIndex;
                ScreeningResults.Insert(0, result);
                TotalTestedCount = ScreeningResults.Count;
                if (result.IsQualified)
                {
                    PassedCount++;
                    ScreeningStatus = $"合格! Gain={result.GainRatio:F4} 平面磁场={result.PlaneFieldMin:F1}~{result.PlaneFieldMax:F1}";
                    ScreeningStatusColor = System.Windows.Media.Brushes.Green;
                }
                else
                {
                    FailedCount++;
                    string reason = "";
                    // Every failed criterion is appended, so the status can name several reasons
                    // at once.
                    if (!result.IsGainPass) reason += $"Gain={result.GainRatio:F4}(范围{GainMin:F2}~{GainMax:F2}) ";
                    if (!result.IsOffsetPass) reason += $"Offset X={result.XOffset:F0} Y={result.YOffset:F0}(范围{OffsetMin:F0}~{OffsetMax:F0}) ";
                    if (!result.IsPlaneFieldPass) reason += $"平面磁场={result.PlaneFieldMin:F1}~{result.PlaneFieldMax:F1}(范围{PlaneFieldMin:F0}~{PlaneFieldMax:F0})";
                    ScreeningStatus = $"不合格: {reason}";
                    ScreeningStatusColor = System.Windows.Media.Brushes.Red;
                }
            });

            string judgeStr = result.IsQualified ? "合格" : "不合格";
            AddLogItem(result.IsQualified ? LogLevel.Success : LogLevel.Error,
                $"判定: {judgeStr} (Gain={result.GainRatio:F4}, Xoff={result.XOffset:F0}, Yoff={result.YOffset:F0}, 平面磁场={result.PlaneFieldMin:F1}~{result.PlaneFieldMax:F1})");
        }

        /// <summary>
        /// Polls every 300 ms until a chip-ID read fails. It returns at once when a retest is
        /// requested. A read that throws counts as the chip still being present, and cancellation
        /// leaves through ThrowIfCancellationRequested.
        /// </summary>
        private void WaitForChipRemove(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                if (_retestRequested)
                    return;
                try
                {
                    ushort chipId = 0;
                    if (!_galmezo5791Context.GALMEZO5701_ReadChipId(ref chipId))
                    {
                        UpdateChipConnectionStatus("芯片已移除");
                        AddLogItem(LogLevel.Info, "芯片已移除");
                        break;
                    }
                }
                catch { }

                ct.ThrowIfCancellationRequested();
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Invoke blocks a worker caller until the UI list is updated. When the list reaches 201
        /// items, the oldest 100 are removed, leaving 101. Each message is also appended to the log
        /// file, and file errors are ignored.
        /// </summary>
        private void AddLogItem(LogLevel level, string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LogItems.Add(new TestLogItem(level, message));
                if (LogItems.Count > MaxLogItems)
                {
                    for (int i = 0; i < LogTrimCount; i++)
                        LogItems.RemoveAt(0);
                }
            });

            try
            {
                var logEntry = new LogEntryDto
                {
                    Timestamp = DateTime.Now,
                    Level = level,
                    Message = message
                };
                string json = System.Text.Json.JsonSerializer.Serialize(logEntry);
                string? dir = Path.GetDirectoryName(_logFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                File.AppendAllText(_logFilePath, json + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget, so the worker thread does not wait for the UI.
        /// </summary>
        private void UpdateStatus(string status, System.Windows.Media.Brush color)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                ScreeningStatus = status;
                ScreeningStatusColor = color;
            });
        }

        private void UpdateChipConnectionStatus(string status)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                ChipConnectionStatus = status;
            });
        }

        /// <summary>
        /// Finds the main window's view model through MainWindow.DataContext and does nothing if it
        /// is not a MainWindowViewModel. Activating marks the other chip disconnected and zeroes
        /// its field readouts; deactivating changes only the status text.
        /// </summary>
        private void UpdateMainWindowChipStatus(bool is5701Active)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var mainVm = System.Windows.Application.Current.MainWindow?.DataContext as MainWindowViewModel;
                if (mainVm != null)
                {
                    if (is5701Active)
                    {
                        mainVm.IsGALMEZO5791Connected = false;
                        mainVm.GALMEZO5791Status = "GALMEZO5701 模式";
                        mainVm.PlaneMagneticField = 0;
                        mainVm.XMagneticField = 0;
                        mainVm.YMagneticField = 0;
                        mainVm.CalculatedPlaneMagneticField = 0;
                    }
                    else
                    {
                        mainVm.GALMEZO5791Status = "未连接";
                    }
                }
            });
        }

        /// <summary>
        /// Runs entirely inside a dispatcher Invoke, so the 100 ms sleep on re-enable blocks the UI
        /// thread. Both branches do nothing unless this view is current.
        /// </summary>
        private void OnFirmwareUpdate(bool isPreparing)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (isPreparing)
                {
                    // Preparation stops any session, detaches the callback, disables the chip mode
                    // and releases the main window's scan.
                    if (!_isCurrentView) return;
                    _screeningCts?.Cancel();
                    _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                    _dataCallback = null;
                    _galmezo5791Context.GALMEZO5701_Disable();
                    MainWindowViewModel.ReadChipIDResetEvent?.Set();
                }
                else
                {
                    // After the update this repeats OnNavigatedTo's order: block the scan, wait,
                    // enable, then mark the status. Limits are not reloaded here.
                    if (!_isCurrentView) return;
                    MainWindowViewModel.ReadChipIDResetEvent?.Reset();
                    Thread.Sleep(100);
                    _galmezo5791Context.GALMEZO5701_Enable();
                    UpdateMainWindowChipStatus(true);
                }
            });
        }

        /// <summary>
        /// Only the enabled case is handled; a false notification leaves everything unchanged.
        /// </summary>
        private void OnSCBModeSync(bool is5701Enabled)
        {
            if (!_isCurrentView) return;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (is5701Enabled)
                {
                    UpdateMainWindowChipStatus(true);
                    LoadLastConfigAndApply();
                    UpdateChipConnectionStatus("等待芯片");
                    AddLogItem(LogLevel.Info, "SCB已连接，GALMEZO5701模式已启用");
                }
            });
        }

        /// <summary>
        /// Stops any session, detaches the callback, disables the chip mode and unsubscribes the
        /// two event handlers taken in the constructor.
        /// </summary>
        public void Dispose()
        {
            _screeningCts?.Cancel();
            _screeningCts?.Dispose();
            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _galmezo5791Context.GALMEZO5701_Disable();
            _eventAggregator.GetEvent<FirmwareUpdateEvent>().Unsubscribe(OnFirmwareUpdate);
            _eventAggregator.GetEvent<SCBModeSyncEvent>().Unsubscribe(OnSCBModeSync);
        }
        #endregion
    }
}
