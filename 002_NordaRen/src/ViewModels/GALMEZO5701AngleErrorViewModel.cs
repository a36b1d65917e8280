/*
 * Runs a two-round angle-error comparison for a GALMEZO5701 sensor reached through the shared
 * GALMEZO5791Context. Round one records the uncorrected angle at 24 positions 15° apart. Round two
 * repeats the walk with gain and offset corrections from round one applied, and its maximum error
 * is judged against a threshold. Frames arrive through a registered callback that decodes X and Y,
 * stores the newest sample under a lock and posts live readouts. The async collection loop polls
 * that sample every few milliseconds, waits for a stable window and files it into the segment
 * nearest its angle, measured from the round's first stable position. Navigation, stop, dispose
 * and firmware-update handlers take or release the callback and the chip, and each log line is
 * also appended as JSON to a file under the application's Config folder.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Common.Models;
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace NordaRen.ViewModels
{
    /// <summary>
    /// Bindable view model that holds the chip while its view is shown: the INavigationAware hooks
    /// take and release the chip, and Dispose undoes the event subscriptions and the callback
    /// registration.
    /// </summary>
    public class GALMEZO5701AngleErrorViewModel : BindableBase, IDisposable, INavigationAware
    {
        private readonly GALMEZO5791Context _galmezo5791Context;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Replaced at the start of each round, so cancelling it stops whichever round is currently
        /// collecting.
        /// </summary>
        private CancellationTokenSource? _calibrationCts;
        /// <summary>
        /// Kept so the same delegate instance can be passed back to unregister; null means this
        /// view has no callback registered.
        /// </summary>
        private Action<byte[]>? _dataCallback;
        /// <summary>
        /// Gates the firmware and SCB event handlers so they touch the chip only while this page is
        /// the one shown.
        /// </summary>
        private bool _isCurrentView;
        /// <summary>
        /// Channel mask passed to continuous mode; incoming frames whose status low nibble differs
        /// from it are rejected in OnGALMEZO5701DataReceived.
        /// </summary>
        private byte _currentSelMask;

        /// <summary>
        /// Counts consecutive rejected frames. Any good frame resets it, and so does logging the
        /// warning, so the warning appears once per 11 bad frames in a row.
        /// </summary>
        private int _statusErrorCount;
        private const int MaxStatusErrors = 10;
        /// <summary>
        /// When the on-screen log exceeds 200 entries the oldest 100 are dropped, leaving 101.
        /// </summary>
        private const int MaxLogItems = 200;
        private const int LogTrimCount = 100;
        /// <summary>
        /// Every log entry is appended here as one JSON object per line, independent of the
        /// on-screen trimming.
        /// </summary>
        private static readonly string _logFilePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GALMEZO5701_AngleErrorLog.jsonl");

        /// <summary>
        /// Holds only the path of the last imported config file as plain text, so those settings
        /// can be reapplied on the next navigation.
        /// </summary>
        private static readonly string _configPathFile =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GALMEZO5701_AngleErrorConfigPath.json");

        /// <summary>
        /// Geometry for the 24 marker dots; InitializeSegments shows how a segment index becomes
        /// canvas coordinates.
        /// </summary>
        private const double CircleRadius = 135.0;
        private const double CircleCenterX = 185.0;
        private const double CircleCenterY = 185.0;
        private const double PointSize = 20.0;

        private bool _isCalibrating;
        private CalibrationPhase _currentPhase;
        /// <summary>
        /// Poll period of CollectRound. With the default StabilityCount of 20, a capture needs at
        /// least 20 polls, about 80 ms plus scheduling delay.
        /// </summary>
        private const int SamplingIntervalMs = 4;

        private string _statusMessage = "就绪";
        private Brush _statusColor = Brushes.Gray;
        private double _currentAngle;
        private double _currentXMag;
        private double _currentYMag;
        private double _currentPlaneField;
        private string _collectionProgress = "等待开始";
        private string _missedSegmentsHint = "";

        /// <summary>
        /// Correction values from round one. Round two reads GainCalculated and the two offsets for
        /// every sample; the Round2 fields are display copies.
        /// </summary>
        private double _gainCalculated;
        private double _xOffsetCalculated;
        private double _yOffsetCalculated;
        private double _gainRound2;
        private double _xOffsetRound2;
        private double _yOffsetRound2;
        private double _xAmpRound2;
        private double _yAmpRound2;
        private string _configFilePath;

        private double _round1MaxError;
        private double _round2MaxError;
        private double _round1AvgError;
        private double _round2AvgError;
        private double _errorImprovementPercent;
        private bool _isQualified;
        private bool _hasResults;

        /// <summary>
        /// Scratch results written by ComputeRoundErrors and copied into the bindable Round1 and
        /// Round2 properties by the caller.
        /// </summary>
        private double _round1MaxErrorTemp;
        private double _round1AvgErrorTemp;
        private double _round2MaxErrorTemp;
        private double _round2AvgErrorTemp;

        /// <summary>
        /// The first stable angle of a round. Segment indices and theoretical angles are counted in
        /// 15° steps from it, so errors are relative to that starting position rather than to
        /// absolute zero.
        /// </summary>
        private double _referenceAngle;
        private int _referenceSegmentIndex;
        private bool _hasReference;

        /// <summary>
        /// Newest decoded sample, written by the data callback and read by the collection loop.
        /// Both sides take _latestDataLock so the three values come from one frame. The loop skips
        /// an all-zero triple, which is also the initial state.
        /// </summary>
        private double _latestAngle;
        private double _latestX;
        private double _latestY;
        private readonly object _latestDataLock = new object();

        /// <summary>
        /// Subscribes to the firmware and SCB events that Dispose unsubscribes, builds the 24 empty
        /// segments and dots, and wires commands whose enabled state follows IsCalibrating through
        /// ObservesProperty.
        /// </summary>
        public GALMEZO5701AngleErrorViewModel(IEventAggregator eventAggregator)
        {
            _galmezo5791Context = GALMEZO5791Context.GetInstance();
            _eventAggregator = eventAggregator;

            _eventAggregator.GetEvent<FirmwareUpdateEvent>().Subscribe(OnFirmwareUpdate);
            _eventAggregator.GetEvent<SCBModeSyncEvent>().Subscribe(OnSCBModeSync);

            LogItems = new ObservableCollection<TestLogItem>();
            Round1Segments = new ObservableCollection<SegmentData>();
            Round2Segments = new ObservableCollection<SegmentData>();
            CirclePoints = new ObservableCollection<CirclePointData>();

            InitializeSegments();

            // ClearResults shares CanStartCalibration, so results cannot be wiped while a round is
            // collecting.
            StartCalibrationCommand = new DelegateCommand(StartCalibration, CanStartCalibration).ObservesProperty(() => IsCalibrating);
            StopCalibrationCommand = new DelegateCommand(StopCalibration, CanStopCalibration).ObservesProperty(() => IsCalibrating);
            ClearLogCommand = new DelegateCommand(ClearLog);
            ClearResultsCommand = new DelegateCommand(ClearResults, CanStartCalibration).ObservesProperty(() => IsCalibrating);
            ExportConfigCommand = new DelegateCommand(ExportConfig);
            ImportConfigCommand = new DelegateCommand(ImportConfig);
            ExportReportCommand = new DelegateCommand(ExportReport);

            StatusMessage = "就绪";
            StatusColor = Brushes.Gray;
            CurrentAngle = 0;
            CurrentXMag = 0;
            CurrentYMag = 0;
            CurrentPlaneField = 0;
            CollectionProgress = "等待开始";
            MissedSegmentsHint = "";

            AddLogItem(LogLevel.Info, "GALMEZO5701 角度误差对比界面已就绪");
        }

        /// <summary>
        /// Rebuilds both rounds' 24 segments as Pending with zero values and recreates the dots.
        /// Called at construction, at each start and by ClearResults.
        /// </summary>
        private void InitializeSegments()
        {
            Round1Segments.Clear();
            Round2Segments.Clear();
            CirclePoints.Clear();

            for (int i = 0; i < 24; i++)
            {
                Round1Segments.Add(new SegmentData { Index = i, TheoreticalAngle = 0, State = SegmentState.Pending });
                Round2Segments.Add(new SegmentData { Index = i, TheoreticalAngle = 0, State = SegmentState.Pending });

                // Dot i sits at 90° − i·15°, so segment 0 is at the top and indices run clockwise.
                // Example: i = 6 gives 0°, left = 185 + 135 − 10 = 310 and top = 185 − 0 − 10 =
                // 175; i = 0 gives left 175 and top 40.
                double theoreticalAngle = 90.0 - i * 15.0;
                double radian = theoreticalAngle * Math.PI / 180.0;
                double left = CircleCenterX + CircleRadius * Math.Cos(radian) - PointSize / 2;
                // Sine is subtracted because canvas Y grows downward, and half of PointSize is
                // removed so the dot is centred on the circle line.
                double top = CircleCenterY - CircleRadius * Math.Sin(radian) - PointSize / 2;

                CirclePoints.Add(new CirclePointData
                {
                    SegmentIndex = i,
                    CanvasLeft = left,
                    CanvasTop = top,
                    State = SegmentState.Pending,
                    AngleError = 0
                });
            }
        }

        /// <summary>
        /// The main window's ReadChipIDResetEvent is reset before this view takes the chip and set
        /// again whenever it gives the chip up, here on enable failure. The 100 ms pause separates
        /// the reset from GALMEZO5701_Enable.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _isCurrentView = true;
            MainWindowViewModel.ReadChipIDResetEvent?.Reset();
            Thread.Sleep(100);

            if (!_galmezo5791Context.GALMEZO5701_Enable(0))
            {
                AddLogItem(LogLevel.Error, "GALMEZO5701 Enable 失败");
                MainWindowViewModel.ReadChipIDResetEvent?.Set();
                return;
            }

            // Main window status and the last saved settings are applied only after a successful
            // enable.
            UpdateMainWindowChipStatus(true);
            LoadLastConfigAndApply();
        }

        /// <summary>
        /// Mirrors OnNavigatedTo in reverse: cancel any round, drop the callback, disable the chip,
        /// set the event, then clear the main window's 5701 status.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _isCurrentView = false;
            _calibrationCts?.Cancel();
            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _dataCallback = null;
            _galmezo5791Context.GALMEZO5701_Disable();
            MainWindowViewModel.ReadChipIDResetEvent?.Set();
            UpdateMainWindowChipStatus(false);
        }

        /// <summary>
        /// Returning true lets the region reuse this instance, so results and the log survive
        /// navigating away and back.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// The setter mirrors the value into IsNotCalibrating only when it actually changes,
        /// keeping the two bindable flags opposite.
        /// </summary>
        public bool IsCalibrating
        {
            get => _isCalibrating;
            set
            {
                if (SetProperty(ref _isCalibrating, value))
                    IsNotCalibrating = !value;
            }
        }
        private bool _isNotCalibrating = true;
        public bool IsNotCalibrating { get => _isNotCalibrating; set => SetProperty(ref _isNotCalibrating, value); }

        public CalibrationPhase CurrentPhase { get => _currentPhase; set => SetProperty(ref _currentPhase, value); }

        /// <summary>
        /// StabilityCount, StabilityTolerance and MaxErrorThreshold are the settings exported,
        /// imported and reloaded from the last config file.
        /// </summary>
        private int _stabilityCount = 20;
        public int StabilityCount { get => _stabilityCount; set => SetProperty(ref _stabilityCount, value); }

        /// <summary>
        /// CollectRound accepts a window whose circular spread is at most twice this value, 2° by
        /// default.
        /// </summary>
        private double _stabilityTolerance = 1.0;
        public double StabilityTolerance { get => _stabilityTolerance; set => SetProperty(ref _stabilityTolerance, value); }

        /// <summary>
        /// Round two passes when its maximum segment error is at or below this value.
        /// </summary>
        private double _maxErrorThreshold = 5.0;
        public double MaxErrorThreshold { get => _maxErrorThreshold; set => SetProperty(ref _maxErrorThreshold, value); }

        /// <summary>
        /// Set to "0x" plus four upper-case hex digits of the chip id when a calibration starts.
        /// </summary>
        private string _currentChipId = "";

        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
        public Brush StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }
        public double CurrentAngle { get => _currentAngle; set => SetProperty(ref _currentAngle, value); }
        public double CurrentXMag { get => _currentXMag; set => SetProperty(ref _currentXMag, value); }
        public double CurrentYMag { get => _currentYMag; set => SetProperty(ref _currentYMag, value); }
        public double CurrentPlaneField { get => _currentPlaneField; set => SetProperty(ref _currentPlaneField, value); }
        public string CollectionProgress { get => _collectionProgress; set => SetProperty(ref _collectionProgress, value); }
        public string MissedSegmentsHint { get => _missedSegmentsHint; set => SetProperty(ref _missedSegmentsHint, value); }

        public double GainCalculated { get => _gainCalculated; set => SetProperty(ref _gainCalculated, value); }
        public double XOffsetCalculated { get => _xOffsetCalculated; set => SetProperty(ref _xOffsetCalculated, value); }
        public double YOffsetCalculated { get => _yOffsetCalculated; set => SetProperty(ref _yOffsetCalculated, value); }
        public double GainRound2 { get => _gainRound2; set => SetProperty(ref _gainRound2, value); }
        public double XOffsetRound2 { get => _xOffsetRound2; set => SetProperty(ref _xOffsetRound2, value); }
        public double YOffsetRound2 { get => _yOffsetRound2; set => SetProperty(ref _yOffsetRound2, value); }
        public double XAmpRound2 { get => _xAmpRound2; set => SetProperty(ref _xAmpRound2, value); }
        public double YAmpRound2 { get => _yAmpRound2; set => SetProperty(ref _yAmpRound2, value); }
        public string ConfigFilePath { get => _configFilePath; set => SetProperty(ref _configFilePath, value); }

        public double Round1MaxError { get => _round1MaxError; set => SetProperty(ref _round1MaxError, value); }
        public double Round2MaxError { get => _round2MaxError; set => SetProperty(ref _round2MaxError, value); }
        public double Round1AvgError { get => _round1AvgError; set => SetProperty(ref _round1AvgError, value); }
        public double Round2AvgError { get => _round2AvgError; set => SetProperty(ref _round2AvgError, value); }
        public double ErrorImprovementPercent { get => _errorImprovementPercent; set => SetProperty(ref _errorImprovementPercent, value); }
        public bool IsQualified { get => _isQualified; set => SetProperty(ref _isQualified, value); }
        public bool HasResults { get => _hasResults; set => SetProperty(ref _hasResults, value); }

        public ObservableCollection<TestLogItem> LogItems { get; }
        public ObservableCollection<SegmentData> Round1Segments { get; }
        public ObservableCollection<SegmentData> Round2Segments { get; }
        public ObservableCollection<CirclePointData> CirclePoints { get; }

        public DelegateCommand StartCalibrationCommand { get; }
        public DelegateCommand StopCalibrationCommand { get; }
        public DelegateCommand ClearLogCommand { get; }
        public DelegateCommand ClearResultsCommand { get; }
        public DelegateCommand ExportConfigCommand { get; }
        public DelegateCommand ImportConfigCommand { get; }
        public DelegateCommand ExportReportCommand { get; }

        private bool CanStartCalibration() => !IsCalibrating;
        private bool CanStopCalibration() => IsCalibrating;

        /// <summary>
        /// Async void command handler. It resets all results, registers the data callback,
        /// configures the chip and starts continuous X+Y output with second argument 4. It then
        /// runs round one and, if that ends normally, chains straight into round two.
        /// </summary>
        private async void StartCalibration()
        {
            IsCalibrating = true;
            CurrentPhase = CalibrationPhase.Round1Collecting;
            HasResults = false;
            InitializeSegments();
            Round1MaxError = 0; Round2MaxError = 0;
            Round1AvgError = 0; Round2AvgError = 0;
            ErrorImprovementPercent = 0; IsQualified = false;
            GainCalculated = 0; XOffsetCalculated = 0; YOffsetCalculated = 0;
            GainRound2 = 0; XOffsetRound2 = 0; YOffsetRound2 = 0;
            XAmpRound2 = 0; YAmpRound2 = 0;
            // Clearing the reference makes the first stable window of round one choose a new one.
            _referenceAngle = 0; _referenceSegmentIndex = 0; _hasReference = false;

            AddLogItem(LogLevel.Info, "===== 开始第一轮（补偿前）=====");
            UpdateStatus("第一轮采集中...", Brushes.Orange);

            _calibrationCts = new CancellationTokenSource();
            var ct = _calibrationCts.Token;
            // The callback is registered before the chip is configured; on either failure below,
            // StopCalibrationInternal unregisters it again.
            _dataCallback = OnGALMEZO5701DataReceived;
            _galmezo5791Context.GALMEZO5701_RegisterDataCallback(_dataCallback);

            if (!InitConfig())
            {
                AddLogItem(LogLevel.Error, "芯片初始配置失败");
                StopCalibrationInternal();
                return;
            }

            // Stored so the data callback can check that each frame reports exactly these
            // channels.
            _currentSelMask = (byte)(GALMEZO5701_SelMask.X | GALMEZO5701_SelMask.Y);
            if (!_galmezo5791Context.GALMEZO5701_Continuous(_currentSelMask, 4))
            {
                AddLogItem(LogLevel.Error, "启动 GALMEZO5701 持续模式失败");
                StopCalibrationInternal();
                return;
            }

            // The read result is not checked; if the read leaves chipId at 0, it is recorded as
            // 0x0000.
            ushort chipId = 0;
            _galmezo5791Context.GALMEZO5701_ReadChipId(ref chipId);
            _currentChipId = $"0x{chipId:X4}";

            try
            {
                await CollectRound(Round1Segments, 1, ct);
                // A cancelled round returns here, and the finally block then runs
                // StopCalibrationInternal.
                if (ct.IsCancellationRequested) return;

                // Gain and offsets must come from round one before round two starts, because
                // CollectRound applies them to every round-two sample.
                CalculateGainOffset();
                ComputeRoundErrors(Round1Segments);
                Round1MaxError = _round1MaxErrorTemp;
                Round1AvgError = _round1AvgErrorTemp;

                CurrentPhase = CalibrationPhase.Round1Complete;
                UpdateStatus("第一轮完成", new SolidColorBrush(Color.FromRgb(33, 150, 243)));
                UpdateAllCirclePointStates(Round1Segments);
                UpdateMissedSegmentsHint(Round1Segments);

                AddLogItem(LogLevel.Success, $"第一轮完成。Gain={GainCalculated:F4}, XOffset={XOffsetCalculated:F2}, YOffset={YOffsetCalculated:F2}");
                AddLogItem(LogLevel.Info, $"第一轮最大误差={Round1MaxError:F2}°, 平均误差={Round1AvgError:F2}°");

                // IsCalibrating drops to false briefly so command states refresh; ContinueToRound2
                // sets it back to true.
                IsCalibrating = false;

                // ContinueToRound2 is async void and not awaited, so this method finishes while
                // round two runs under its own cancellation source.
                if (CurrentPhase == CalibrationPhase.Round1Complete && !ct.IsCancellationRequested)
                {
                    ContinueToRound2();
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Shutdown runs only on cancellation; a normal round-one finish leaves the chip
                // streaming for round two.
                if (ct.IsCancellationRequested)
                    StopCalibrationInternal();
            }
        }

        /// <summary>
        /// Runs the same collection over Round2Segments with corrections applied. On normal
        /// completion it computes improvement and the pass verdict, idles the chip and unregisters
        /// the callback.
        /// </summary>
        private async void ContinueToRound2()
        {
            if (CurrentPhase != CalibrationPhase.Round1Complete) return;

            IsCalibrating = true;
            CurrentPhase = CalibrationPhase.Round2Collecting;

            AddLogItem(LogLevel.Info, "===== 开始第二轮（补偿后）=====");
            UpdateStatus("第二轮采集中...", Brushes.Orange);

            // The new source replaces _calibrationCts, so StopCalibration now cancels round two.
            _calibrationCts = new CancellationTokenSource();
            var ct = _calibrationCts.Token;

            // Round two picks its own reference from its first stable window, independent of round
            // one.
            _hasReference = false;
            _referenceAngle = 0;
            _referenceSegmentIndex = 0;

            try
            {
                await CollectRound(Round2Segments, 2, ct);
                if (ct.IsCancellationRequested) return;

                ComputeRoundErrors(Round2Segments);
                Round2MaxError = _round2MaxErrorTemp;
                Round2AvgError = _round2AvgErrorTemp;

                CurrentPhase = CalibrationPhase.Complete;
                UpdateStatus("对比完成", Brushes.Green);
                UpdateAllCirclePointStates(Round2Segments);

                // Improvement compares average errors. For example, 2.0° before and 0.5° after
                // gives (2.0 − 0.5) / 2.0 × 100 = 75%. The result is zero when round one's average
                // is zero and negative when round two is worse.
                ErrorImprovementPercent = Round1AvgError > 0
                    ? (Round1AvgError - Round2AvgError) / Round1AvgError * 100
                    : 0;
                IsQualified = Round2MaxError <= MaxErrorThreshold;
                HasResults = true;

                AddLogItem(LogLevel.Success, $"第二轮完成。最大误差={Round2MaxError:F2}°, 平均误差={Round2AvgError:F2}°");
                AddLogItem(LogLevel.Info, $"误差改善: {ErrorImprovementPercent:F1}%");
                AddLogItem(IsQualified ? LogLevel.Success : LogLevel.Error,
                    $"判定: {(IsQualified ? "合格" : "不合格")} (阈值={MaxErrorThreshold:F1}°)");

                _galmezo5791Context.GALMEZO5701_Idle();
                _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                _dataCallback = null;

                IsCalibrating = false;
            }
            catch (OperationCanceledException) { }
            finally
            {
                // As in round one, shutdown here happens only on cancellation; a normal finish has
                // already idled the chip above.
                if (ct.IsCancellationRequested)
                    StopCalibrationInternal();
            }
        }

        private void StopCalibration()
        {
            AddLogItem(LogLevel.Warning, "用户停止测试");
            StopCalibrationInternal();
        }

        /// <summary>
        /// Cancels first so the polling loop exits, then unregisters the callback, idles the chip
        /// and returns the phase to Idle. Collected segments and computed results are left in
        /// place.
        /// </summary>
        private void StopCalibrationInternal()
        {
            _calibrationCts?.Cancel();
            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _dataCallback = null;
            _galmezo5791Context.GALMEZO5701_Idle();
            IsCalibrating = false;
            CurrentPhase = CalibrationPhase.Idle;
            UpdateStatus("已停止", Brushes.Gray);
        }

        /// <summary>
        /// Polls the latest sample every SamplingIntervalMs until all 24 segments are Captured or
        /// ct is cancelled. Samples enter a sliding window of StabilityCount entries. Once the
        /// window's circular spread fits within 2 × StabilityTolerance, its circular mean is mapped
        /// to a segment relative to the round's reference and captured if that segment is still
        /// open. After a capture, samples are ignored until the angle moves to another segment.
        /// </summary>
        private async Task CollectRound(ObservableCollection<SegmentData> segments, int round, CancellationToken ct)
        {
            // Counts segments already Captured so only missing ones are collected;
            // StartCalibration resets both rounds through InitializeSegments beforehand.
            int capturedCount = segments.Count(s => s.State == SegmentState.Captured);

            Queue<(double angle, double xMag, double yMag)> stabilityWindow = new();
            // Index of the segment shown as Tracking, or −1 for none.
            int currentTrackingSegment = -1;
            // When ≥ 0, the segment just captured or found already captured; samples mapping to it
            // are skipped.
            int lastCapturedSegment = -1;

            // A leftover Tracking state is demoted to Pending, while Captured segments are kept.
            foreach (var s in segments)
            {
                if (s.State != SegmentState.Captured)
                    s.State = SegmentState.Pending;
            }

            UpdateAllCirclePointStates(segments);
            UpdateCollectionProgress(capturedCount, round);
            UpdateMissedSegmentsHint(segments);

            while (capturedCount < 24 && !ct.IsCancellationRequested)
            {
                // Throws OperationCanceledException when ct fires during the wait, which ends the
                // round.
                await Task.Delay(SamplingIntervalMs, ct);

                double angle, x, y;
                // Only the newest sample is read. If no new frame arrived since the last poll, the
                // same values are used again and enter the window twice.
                lock (_latestDataLock)
                {
                    angle = _latestAngle;
                    x = _latestX;
                    y = _latestY;
                }

                // All-zero means no frame has been stored yet, so this poll is skipped.
                if (angle == 0 && x == 0 && y == 0)
                    continue;

                // Round-two correction subtracts the offsets, divides Y by the gain and recomputes
                // the angle. Example: x = 1200 and y = 50 with offsets 200 and 50 and gain 1.05
                // gives atan2(0, 1000) = 0°. With gain 0 the raw angle is used.
                double adjustedAngle = angle;
                if (round == 2 && GainCalculated != 0)
                {
                    double xCorr = x - XOffsetCalculated;
                    double yCorr = y - YOffsetCalculated;
                    double yCorrNormalized = yCorr / GainCalculated;
                    adjustedAngle = Math.Atan2(yCorrNormalized, xCorr) * 180.0 / Math.PI;
                    if (adjustedAngle < 0) adjustedAngle += 360;
                }

                // While parked on a just-captured segment, samples are dropped. The first sample
                // that maps to another segment clears the window and tracking, so a fresh window
                // starts there.
                if (lastCapturedSegment >= 0)
                {
                    int newSegment = GetSegmentFromAngle(adjustedAngle);
                    if (newSegment == lastCapturedSegment)
                    {
                        continue;
                    }
                    else
                    {
                        lastCapturedSegment = -1;
                        stabilityWindow.Clear();
                        currentTrackingSegment = -1;
                    }
                }

                // The window keeps only the latest StabilityCount entries, each holding the
                // adjusted angle with the raw X and Y.
                stabilityWindow.Enqueue((adjustedAngle, x, y));
                while (stabilityWindow.Count > StabilityCount)
                    stabilityWindow.Dequeue();

                if (stabilityWindow.Count >= StabilityCount)
                {
                    var angles = stabilityWindow.Select(s => s.angle).ToList();
                    // Spread is the arc covering all angles, so windows straddling 0°/360° are
                    // measured correctly.
                    double angleSpread = CircularSpread(angles);

                    if (angleSpread <= StabilityTolerance * 2)
                    {
                        // Circular mean from summed sines and cosines: 359° and 1° average to 0°,
                        // not 180°.
                        double sinSum = angles.Sum(a => Math.Sin(a * Math.PI / 180.0));
                        double cosSum = angles.Sum(a => Math.Cos(a * Math.PI / 180.0));
                        double avgAngle = Math.Atan2(sinSum, cosSum) * 180.0 / Math.PI;
                        if (avgAngle < 0) avgAngle += 360;
                        double avgX = stabilityWindow.Average(s => s.xMag);
                        double avgY = stabilityWindow.Average(s => s.yMag);

                        // The first stable window of the round sets the reference; its segment
                        // index is its absolute angle rounded to the nearest 15° step.
                        if (!_hasReference)
                        {
                            _referenceAngle = avgAngle;
                            _referenceSegmentIndex = RoundAngleToSegment(avgAngle);
                            _hasReference = true;
                            AddLogItem(LogLevel.Info, $"设定参考基准: 区间{_referenceSegmentIndex}, 角度{_referenceAngle:F2}°");
                        }

                        // Segment and theoretical angle are counted from the reference. Example:
                        // reference 350° (segment 23) and mean 5° give (5 − 350) / 15 = −23,
                        // segment (23 − 23) mod 24 = 0 and theoretical angle (350 − 345) mod 360 =
                        // 5°. The double modulo keeps both results non-negative.
                        int deltaSegments = (int)Math.Round((avgAngle - _referenceAngle) / 15.0);
                        int segmentIndex = ((_referenceSegmentIndex + deltaSegments) % 24 + 24) % 24;
                        double theoreticalAngle = ((_referenceAngle + deltaSegments * 15.0) % 360.0 + 360.0) % 360.0;

                        var seg = segments[segmentIndex];
                        // An open segment is captured from this single stable window. It is first
                        // marked Tracking and logged once, then immediately replaced by Captured.
                        if (seg.State == SegmentState.Pending || seg.State == SegmentState.Tracking)
                        {
                            if (currentTrackingSegment != segmentIndex)
                            {
                                if (currentTrackingSegment >= 0 && segments[currentTrackingSegment].State == SegmentState.Tracking)
                                {
                                    segments[currentTrackingSegment].State = SegmentState.Pending;
                                    UpdateCirclePoint(currentTrackingSegment, SegmentState.Pending, 0);
                                }
                                currentTrackingSegment = segmentIndex;
                                seg.State = SegmentState.Tracking;
                                UpdateCirclePoint(segmentIndex, SegmentState.Tracking, 0);
                                string r = round == 1 ? "Round1" : "Round2";
                                AddLogItem(LogLevel.Info, $"[{r}] 追踪区间 {segmentIndex} (理论{theoreticalAngle:F1}°), 当前{avgAngle:F2}°");
                            }

                            // AngleError is the shortest circular distance between the measured
                            // mean and the theoretical angle, rounded to 3 decimals.
                            seg.Index = segmentIndex;
                            seg.TheoreticalAngle = Math.Round(theoreticalAngle, 2);
                            seg.ActualAngle = Math.Round(avgAngle, 2);
                            seg.AngleError = Math.Round(CircularAngleDiff(avgAngle, theoreticalAngle), 3);

                            // Round one stores raw averages, the input to CalculateGainOffset.
                            // Round two stores the corrected averages, using the same formula as
                            // the per-sample correction applied to the window means.
                            if (round == 1)
                            {
                                seg.XRawAvg = Math.Round(avgX, 2);
                                seg.YRawAvg = Math.Round(avgY, 2);
                            }
                            else
                            {
                                double xCal = avgX - XOffsetCalculated;
                                double yCal = (avgY - YOffsetCalculated) / GainCalculated;
                                seg.XCalAvg = Math.Round(xCal, 2);
                                seg.YCalAvg = Math.Round(yCal, 2);
                            }

                            // Capture bookkeeping: count it, park on this segment through
                            // lastCapturedSegment, refresh dot, progress and missed list, and
                            // clear the window for the next position.
                            seg.State = SegmentState.Captured;
                            capturedCount++;
                            lastCapturedSegment = segmentIndex;
                            UpdateCirclePoint(segmentIndex, SegmentState.Captured, seg.AngleError);
                            UpdateCollectionProgress(capturedCount, round);
                            UpdateMissedSegmentsHint(segments);
                            string sr = round == 1 ? "Round1" : "Round2";
                            AddLogItem(LogLevel.Success, $"[{sr}] 采集区间 {segmentIndex}: 理论{theoreticalAngle:F1}° 实际{avgAngle:F2}° 误差{seg.AngleError:F3}°");
                            stabilityWindow.Clear();
                            currentTrackingSegment = -1;
                        }
                        else
                        {
                            // Stable on a segment already captured this round: park on it and wait
                            // for the angle to leave, without changing its data.
                            lastCapturedSegment = segmentIndex;
                            stabilityWindow.Clear();
                            currentTrackingSegment = -1;
                            string sr = round == 1 ? "Round1" : "Round2";
                            AddLogItem(LogLevel.Info, $"[{sr}] 区间 {segmentIndex} 已采集，跳过（理论{theoreticalAngle:F1}° 当前{avgAngle:F2}°），等待离开");
                        }
                    }
                    else
                    {
                        // Unstable window: only the display follows the newest sample's segment. A
                        // Pending segment becomes Tracking; otherwise nothing is tracked.
                        double lastAngle = stabilityWindow.Last().angle;
                        int newSegment = GetSegmentFromAngle(lastAngle);
                        if (newSegment != currentTrackingSegment)
                        {
                            if (currentTrackingSegment >= 0 && segments[currentTrackingSegment].State == SegmentState.Tracking)
                            {
                                segments[currentTrackingSegment].State = SegmentState.Pending;
                                UpdateCirclePoint(currentTrackingSegment, SegmentState.Pending, 0);
                            }
                            var ns = segments[newSegment];
                            if (ns.State == SegmentState.Pending)
                            {
                                currentTrackingSegment = newSegment;
                                ns.State = SegmentState.Tracking;
                                UpdateCirclePoint(newSegment, SegmentState.Tracking, 0);
                            }
                            else
                            {
                                currentTrackingSegment = -1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same reference-relative rule as captures, or absolute rounding before a
        /// reference exists, so the park check in CollectRound agrees with capture indices.
        /// </summary>
        private int GetSegmentFromAngle(double angle)
        {
            if (!_hasReference)
                return RoundAngleToSegment(angle);
            int deltaSegments = (int)Math.Round((angle - _referenceAngle) / 15.0);
            return ((_referenceSegmentIndex + deltaSegments) % 24 + 24) % 24;
        }

        private double CircularAngleDiff(double actual, double theoretical)
        {
            // Gives the shortest distance on the circle for inputs in [0,360): 359° against 1°
            // gives 358, then min(358, 2) = 2°.
            double diff = Math.Abs(actual - theoretical) % 360.0;
            return Math.Min(diff, 360.0 - diff);
        }

        /// <summary>
        /// Returns the smallest arc containing all angles: 360° minus the largest gap between
        /// sorted neighbours, including the wrap gap. Example: 0.5°, 1°, 359° have gaps 0.5° and
        /// 358° plus a wrap gap of 1.5°, so spread = 360 − 358 = 2°, which passes the default
        /// limit. Empty or single-entry lists give 0.
        /// </summary>
        private double CircularSpread(List<double> angles)
        {
            if (angles.Count <= 1) return 0;
            var sorted = angles.OrderBy(a => a).ToList();
            double maxGap = 0;
            for (int i = 1; i < sorted.Count; i++)
            {
                double gap = sorted[i] - sorted[i - 1];
                if (gap > maxGap) maxGap = gap;
            }
            double wrapGap = sorted[0] + 360 - sorted[sorted.Count - 1];
            if (wrapGap > maxGap) maxGap = wrapGap;
            return 360.0 - maxGap;
        }

        /// <summary>
        /// Normalises into [0,360), rounds to the nearest 15° step and folds 24 back to 0. Example:
        /// 352° → 23.47 → 23, and 355° → 23.67 → 24 → 0. Math.Round rounds halves to even by
        /// default, so 22.5° gives segment 2.
        /// </summary>
        private int RoundAngleToSegment(double angle)
        {
            angle = (angle % 360 + 360) % 360;
            return (int)Math.Round(angle / 15.0) % 24;
        }

        /// <summary>
        /// Puts the chip in idle, waits 10 ms, then writes three configuration registers with
        /// read-back. Any failure or exception logs and returns false, and later registers are not
        /// written.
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
        /// Writes, waits 5 ms, reads back and compares. Each failing step logs its own message and
        /// returns false.
        /// </summary>
        private bool WriteAndVerifyReg(Register_ADD_GALMEZO5701 reg, ushort expectedValue)
        {
            if (!_galmezo5791Context.GALMEZO5701_WriteReg((byte)reg, expectedValue))
            {
                AddLogItem(LogLevel.Error, $"写寄存器{reg}失败");
                return false;
            }

            Thread.Sleep(5);

            ushort readValue = 0;
            if (!_galmezo5791Context.GALMEZO5701_ReadReg((byte)reg, ref readValue))
            {
                AddLogItem(LogLevel.Error, $"读寄存器{reg}失败");
                return false;
            }

            if (readValue != expectedValue)
            {
                AddLogItem(LogLevel.Error, $"寄存器{reg}校验失败: 期望0x{expectedValue:X4}, 实际0x{readValue:X4}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the minimum and maximum of the round-one raw averages: each axis offset is the
        /// midpoint and each amplitude is half the range, and gain is Y amplitude over X amplitude.
        /// Example: X from −800 to 1200 gives offset 200 and amplitude 1000; Y from −1000 to 1100
        /// gives offset 50 and amplitude 1050; gain is 1.05. With fewer than 4 captured segments it
        /// logs an error and leaves the values StartCalibration zeroed.
        /// </summary>
        private void CalculateGainOffset()
        {
            var r1 = Round1Segments.Where(s => s.State == SegmentState.Captured).ToList();
            if (r1.Count < 4)
            {
                AddLogItem(LogLevel.Error, "第一轮采集数据不足，无法计算Gain/Offset");
                return;
            }

            double xMin = r1.Min(s => s.XRawAvg);
            double xMax = r1.Max(s => s.XRawAvg);
            double yMin = r1.Min(s => s.YRawAvg);
            double yMax = r1.Max(s => s.YRawAvg);

            double xAmp = (xMax - xMin) / 2.0;
            double yAmp = (yMax - yMin) / 2.0;
            double xOffset = (xMax + xMin) / 2.0;
            double yOffset = (yMax + yMin) / 2.0;
            double gain = yAmp / xAmp;

            XOffsetCalculated = Math.Round(xOffset, 2);
            YOffsetCalculated = Math.Round(yOffset, 2);
            GainCalculated = Math.Round(gain, 4);

            XAmpRound2 = Math.Round(xAmp, 2);
            YAmpRound2 = Math.Round(yAmp, 2);

            // The Round2 properties are display copies of the same rounded values.
            GainRound2 = GainCalculated;
            XOffsetRound2 = XOffsetCalculated;
            YOffsetRound2 = YOffsetCalculated;
        }

        /// <summary>
        /// Takes the maximum and mean of AngleError over captured segments, rounded to 3 decimals.
        /// The temp pair is chosen by whether the collection is Round1Segments by reference. With
        /// no captured segments the temp values stay unchanged.
        /// </summary>
        private void ComputeRoundErrors(ObservableCollection<SegmentData> segments)
        {
            var captured = segments.Where(s => s.State == SegmentState.Captured).ToList();
            if (captured.Count == 0) return;

            double maxError = captured.Max(s => s.AngleError);
            double avgError = captured.Average(s => s.AngleError);

            if (segments == Round1Segments)
            {
                _round1MaxErrorTemp = Math.Round(maxError, 3);
                _round1AvgErrorTemp = Math.Round(avgError, 3);
            }
            else
            {
                _round2MaxErrorTemp = Math.Round(maxError, 3);
                _round2AvgErrorTemp = Math.Round(avgError, 3);
            }
        }

        /// <summary>
        /// Decodes one frame: byte 0 must be 0xAD, byte 1 is status, bytes 2–3 are X and 4–5 are Y,
        /// each big-endian unsigned 16-bit. Frames shorter than 6 bytes or with another first byte
        /// are dropped without counting.
        /// </summary>
        private void OnGALMEZO5701DataReceived(byte[] data)
        {
            if (data == null || data.Length < 6)
                return;

            if (data[0] != 0xAD)
                return;

            // Bit 7 of the status must be set and its low four bits must equal the requested mask;
            // otherwise the frame counts as a status error.
            byte cmdStatusByte = data[1];
            bool isDRDYReady = (cmdStatusByte & 0x80) != 0;
            byte drdySel = (byte)(cmdStatusByte & 0x0F);

            if (!isDRDYReady || drdySel != _currentSelMask)
            {
                _statusErrorCount++;
                if (_statusErrorCount > MaxStatusErrors)
                {
                    AddLogItem(LogLevel.Warning, $"连续状态字节异常超{MaxStatusErrors}次, 状态=0x{cmdStatusByte:X2}");
                    _statusErrorCount = 0;
                }
                return;
            }

            _statusErrorCount = 0;

            ushort dataX = (ushort)((data[2] << 8) | data[3]);
            ushort dataY = (ushort)((data[4] << 8) | data[5]);

            // Subtracting 32768 recentres the unsigned reading around zero: 0x8010 → 32784 → +16,
            // and 0x7FF0 → 32752 → −16.
            double xMag = dataX - 32768.0;
            double yMag = dataY - 32768.0;
            // Angle is folded into [0,360); plane field is the vector magnitude of X and Y.
            double angle = Math.Atan2(yMag, xMag) * 180.0 / Math.PI;
            if (angle < 0) angle += 360;
            double planeField = Math.Sqrt(xMag * xMag + yMag * yMag);

            lock (_latestDataLock)
            {
                _latestAngle = angle;
                _latestX = xMag;
                _latestY = yMag;
            }

            // Live readouts are posted asynchronously so the callback does not wait on the UI
            // thread.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CurrentAngle = Math.Round(angle, 2);
                CurrentXMag = Math.Round(xMag, 1);
                CurrentYMag = Math.Round(yMag, 1);
                CurrentPlaneField = Math.Round(planeField, 1);
            });
        }

        private void UpdateCirclePoint(int index, SegmentState state, double error)
        {
            // Synchronous dispatcher call, so the dot shows the new state before CollectRound
            // continues; out-of-range indices are ignored.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (index >= 0 && index < CirclePoints.Count)
                {
                    var point = CirclePoints[index];
                    point.SegmentIndex = index;
                    point.State = state;
                    point.AngleError = Math.Round(error, 2);
                }
            });
        }

        /// <summary>
        /// Copies the state and error of segments 0–23 onto the matching dots; both collections
        /// must hold at least 24 entries.
        /// </summary>
        private void UpdateAllCirclePointStates(ObservableCollection<SegmentData> segments)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < 24; i++)
                {
                    var point = CirclePoints[i];
                    point.SegmentIndex = i;
                    point.State = segments[i].State;
                    point.AngleError = segments[i].AngleError;
                }
            });
        }

        private void UpdateCollectionProgress(int captured, int round)
        {
            string roundLabel = round == 1 ? "第1轮" : "第2轮";
            // captured is copied into the closure, so the posted text uses the value at call time.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CollectionProgress = $"{roundLabel}: 已采集 {captured}/24段";
            });
        }

        private void UpdateMissedSegmentsHint(ObservableCollection<SegmentData> segments)
        {
            // Lists Pending segments by Index; a Tracking segment is not counted as missed.
            var missed = segments.Where(s => s.State == SegmentState.Pending).Select(s => s.Index).ToList();
            string hint = missed.Count > 0 ? "未采集: " + string.Join(", ", missed) : "全部采集完成";
            Application.Current.Dispatcher.BeginInvoke(() => { MissedSegmentsHint = hint; });
        }

        private void UpdateStatus(string msg, Brush color)
        {
            // Posted asynchronously, so the new status appears after this call returns.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                StatusMessage = msg;
                StatusColor = color;
            });
        }

        private void UpdateMainWindowChipStatus(bool is5701Active)
        {
            // Does nothing unless the main window's DataContext is a MainWindowViewModel. When
            // active, it marks the 5791 as disconnected and zeros its field readouts.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainVm = Application.Current.MainWindow?.DataContext as MainWindowViewModel;
                if (mainVm != null)
                {
                    if (is5701Active)
                    {
                        mainVm.IsGALMEZO5791Connected = false;
                        mainVm.GALMEZO5791Status = "GALMEZO5701 模式(角度误差对比)";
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
        /// Runs on the UI thread and only while this view is shown. Preparing releases the chip as
        /// OnNavigatedFrom does but leaves the main window status alone. Finishing resets the
        /// event, waits 100 ms and re-enables the chip without checking the result.
        /// </summary>
        private void OnFirmwareUpdate(bool isPreparing)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isPreparing)
                {
                    if (!_isCurrentView) return;
                    _calibrationCts?.Cancel();
                    _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
                    _dataCallback = null;
                    _galmezo5791Context.GALMEZO5701_Disable();
                    MainWindowViewModel.ReadChipIDResetEvent?.Set();
                }
                else
                {
                    if (!_isCurrentView) return;
                    MainWindowViewModel.ReadChipIDResetEvent?.Reset();
                    Thread.Sleep(100);
                    _galmezo5791Context.GALMEZO5701_Enable(0);
                    UpdateMainWindowChipStatus(true);
                }
            });
        }

        /// <summary>
        /// Only the enabled case acts, reapplying the main window status and saved settings as
        /// navigation does.
        /// </summary>
        private void OnSCBModeSync(bool is5701Enabled)
        {
            if (!_isCurrentView) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (is5701Enabled)
                {
                    UpdateMainWindowChipStatus(true);
                    LoadLastConfigAndApply();
                    AddLogItem(LogLevel.Info, "SCB已连接，GALMEZO5701模式已启用");
                }
            });
        }

        private void ExportConfig()
        {
            // Writes the three tunable settings as indented JSON; unlike import, the chosen path
            // is not stored as the last config.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON文件|*.json",
                Title = "导出角度误差对比配置",
                FileName = "GALMEZO5701_AngleErrorConfig.json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var config = new GALMEZO5701AngleErrorConfig
                    {
                        StabilityCount = StabilityCount,
                        StabilityTolerance = StabilityTolerance,
                        MaxErrorThreshold = MaxErrorThreshold
                    };

                    string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
                    AddLogItem(LogLevel.Success, $"配置已导出: {dialog.FileName}");
                }
                catch (Exception ex)
                {
                    AddLogItem(LogLevel.Error, $"导出配置失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Applies the three settings, shows the path and stores it for LoadLastConfigAndApply. A
        /// null result leaves settings unchanged, and errors are logged.
        /// </summary>
        private void ImportConfig()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON文件|*.json",
                Title = "导入角度误差对比配置"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                    var config = JsonSerializer.Deserialize<GALMEZO5701AngleErrorConfig>(json);
                    if (config != null)
                    {
                        StabilityCount = config.StabilityCount;
                        StabilityTolerance = config.StabilityTolerance;
                        MaxErrorThreshold = config.MaxErrorThreshold;
                        ConfigFilePath = dialog.FileName;
                        AddLogItem(LogLevel.Success, $"配置已导入: {dialog.FileName}");
                        SaveLastConfigPath(dialog.FileName);
                    }
                }
                catch (Exception ex)
                {
                    AddLogItem(LogLevel.Error, $"导入配置失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Missing, unreadable or invalid files are ignored without a log entry, keeping the
        /// current settings.
        /// </summary>
        private void LoadLastConfigAndApply()
        {
            try
            {
                var lastPath = LoadLastConfigPath();
                if (!string.IsNullOrEmpty(lastPath) && File.Exists(lastPath))
                {
                    var json = File.ReadAllText(lastPath, Encoding.UTF8);
                    var config = JsonSerializer.Deserialize<GALMEZO5701AngleErrorConfig>(json);
                    if (config != null)
                    {
                        StabilityCount = config.StabilityCount;
                        StabilityTolerance = config.StabilityTolerance;
                        MaxErrorThreshold = config.MaxErrorThreshold;
                        ConfigFilePath = lastPath;
                        AddLogItem(LogLevel.Info, "已加载上次配置: " + lastPath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the Config folder if needed; write errors are ignored.
        /// </summary>
        private void SaveLastConfigPath(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(_configPathFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_configPathFile, path, Encoding.UTF8);
            }
            catch { }
        }

        private string? LoadLastConfigPath()
        {
            try
            {
                if (File.Exists(_configPathFile))
                    return File.ReadAllText(_configPathFile, Encoding.UTF8).Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// HasResults is set only when round two completes, so a stopped or single-round run cannot
        /// be exported.
        /// </summary>
        private void ExportReport()
        {
            if (!HasResults)
            {
                MessageBox.Show("没有可导出的测试结果", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "HTML文件|*.html",
                Title = "导出角度误差对比报告",
                FileName = $"GALMEZO5701_AngleErrorReport_{DateTime.Now:yyyyMMdd_HHmmss}.html"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var html = GenerateHtmlReport();
                    File.WriteAllText(dialog.FileName, html, Encoding.UTF8);
                    AddLogItem(LogLevel.Success, $"报告已导出: {dialog.FileName}");
                }
                catch (Exception ex)
                {
                    AddLogItem(LogLevel.Error, $"导出报告失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a self-contained HTML page with parameters, a summary table and one row per
        /// segment for each round. Round one rows show raw averages and round two rows show
        /// corrected averages. The test time is the moment the report is generated.
        /// </summary>
        private string GenerateHtmlReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='UTF-8'>");
            sb.AppendLine("<title>GALMEZO5701 角度误差对比报告</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:Arial,sans-serif;margin:20px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin:10px 0;}");
            sb.AppendLine("th,td{border:1px solid #ddd;padding:6px;text-align:center;font-size:12px;}");
            sb.AppendLine("th{background-color:#4CAF50;color:white;}");
            sb.AppendLine(".pass{color:green;font-weight:bold;}");
            sb.AppendLine(".fail{color:red;font-weight:bold;}");
            sb.AppendLine(".summary{background:#f5f5f5;padding:15px;margin:15px 0;border-radius:5px;}");
            sb.AppendLine("h2{color:#333;}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h2>GALMEZO5701 角度误差对比报告</h2>");
            sb.AppendLine($"<p>测试时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
            sb.AppendLine("<div class='summary'>");
            sb.AppendLine("<h3>补偿参数</h3>");
            sb.AppendLine($"<p>Gain = {GainCalculated:F4}</p>");
            sb.AppendLine($"<p>X Offset = {XOffsetCalculated:F2}, Y Offset = {YOffsetCalculated:F2}</p>");
            sb.AppendLine("<h3>误差对比结果</h3>");
            sb.AppendLine("<table><tr><th>指标</th><th>补偿前</th><th>补偿后</th><th>改善</th></tr>");
            sb.AppendLine($"<tr><td>最大误差(°)</td><td>{Round1MaxError:F3}</td><td>{Round2MaxError:F3}</td><td>{ErrorImprovementPercent:F1}%</td></tr>");
            sb.AppendLine($"<tr><td>平均误差(°)</td><td>{Round1AvgError:F3}</td><td>{Round2AvgError:F3}</td><td></td></tr>");
            sb.AppendLine($"<tr><td>合格判定</td><td colspan='3' class='{(IsQualified ? "pass" : "fail")}'>{(IsQualified ? "合格" : "不合格")} (阈值={MaxErrorThreshold:F1}°)</td></tr>");
            sb.AppendLine("</table></div>");
            sb.AppendLine("<h3>补偿前 (Round 1)</h3>");
            sb.AppendLine("<table><tr><th>区间</th><th>理论角(°)</th><th>实际角(°)</th><th>误差(°)</th><th>X_raw</th><th>Y_raw</th></tr>");
            foreach (var s in Round1Segments)
            {
                sb.AppendLine($"<tr><td>{s.Index}</td><td>{s.TheoreticalAngle:F2}</td><td>{s.ActualAngle:F2}</td><td>{s.AngleError:F3}</td><td>{s.XRawAvg:F2}</td><td>{s.YRawAvg:F2}</td></tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("<h3>补偿后 (Round 2)</h3>");
            sb.AppendLine("<table><tr><th>区间</th><th>理论角(°)</th><th>实际角(°)</th><th>误差(°)</th><th>X_cal</th><th>Y_cal</th></tr>");
            foreach (var s in Round2Segments)
            {
                sb.AppendLine($"<tr><td>{s.Index}</td><td>{s.TheoreticalAngle:F2}</td><td>{s.ActualAngle:F2}</td><td>{s.AngleError:F3}</td><td>{s.XCalAvg:F2}</td><td>{s.YCalAvg:F2}</td></tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        private void ClearLog()
        {
            // Clears only the on-screen log; the JSON log file keeps its entries.
            LogItems.Clear();
            AddLogItem(LogLevel.Info, "日志已清空");
        }

        /// <summary>
        /// Resets segments, results, corrections and status text to their initial values without
        /// touching the chip, the reference or the log; its command is disabled during collection.
        /// </summary>
        private void ClearResults()
        {
            InitializeSegments();
            Round1MaxError = 0; Round2MaxError = 0;
            Round1AvgError = 0; Round2AvgError = 0;
            ErrorImprovementPercent = 0; IsQualified = false; HasResults = false;
            GainCalculated = 0; XOffsetCalculated = 0; YOffsetCalculated = 0;
            GainRound2 = 0; XOffsetRound2 = 0; YOffsetRound2 = 0;
            XAmpRound2 = 0; YAmpRound2 = 0;
            CurrentPhase = CalibrationPhase.Idle;
            StatusMessage = "就绪";
            StatusColor = Brushes.Gray;
            CollectionProgress = "等待开始";
            MissedSegmentsHint = "";
            AddLogItem(LogLevel.Info, "结果已清空");
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the entry is added on the UI thread. Adding
        /// the 201st entry removes the oldest 100. The file append then runs on the calling thread,
        /// and its errors are ignored.
        /// </summary>
        private void AddLogItem(LogLevel level, string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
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
                // Each line is one JSON object with time, level and message.
                var entry = new { time = DateTime.Now, level = level, message = message };
                string json = JsonSerializer.Serialize(entry);
                var dir = Path.GetDirectoryName(_logFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_logFilePath, json + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Cancels and disposes the current source, unregisters the callback and disables the chip,
        /// then unsubscribes the two handlers taken in the constructor.
        /// </summary>
        public void Dispose()
        {
            _calibrationCts?.Cancel();
            _calibrationCts?.Dispose();

            _galmezo5791Context.GALMEZO5701_UnregisterDataCallback(_dataCallback);
            _galmezo5791Context.GALMEZO5701_Disable();

            _eventAggregator.GetEvent<FirmwareUpdateEvent>().Unsubscribe(OnFirmwareUpdate);
            _eventAggregator.GetEvent<SCBModeSyncEvent>().Unsubscribe(OnSCBModeSync);
        }
    }
}
