/*
 * Bindable state for one test run: the current step and status, step counters, a percentage,
 * messages, and start and end times, plus a Duration computed from those times. TestLogItem is a
 * plain record of one log line, stamped with the local time when it is constructed.
 */
using Prism.Mvvm;

namespace NordaRen.Common.Models
{
    /// <summary>
    /// 测试进度跟踪器
    /// </summary>
    public class TestProgressTracker : BindableBase
    {
        /// <summary>
        /// Null until a step is assigned.
        /// </summary>
        private TestStep? _currentStep;
        private TestStatus _currentStatus;
        private int _totalSteps;
        private int _currentStepNumber;
        /// <summary>
        /// The intended range is 0–100, but this setter stores whatever value it is given.
        /// </summary>
        private int _progressPercentage;
        private string? _statusMessage;
        private string? _errorMessage;
        private DateTime _startTime;
        /// <summary>
        /// Null while the run has not finished; Duration then measures against the current clock.
        /// </summary>
        private DateTime? _endTime;

        /// <summary>
        /// 当前测试步骤
        /// </summary>
        public TestStep? CurrentStep
        {
            get => _currentStep;
            set => SetProperty(ref _currentStep, value);
        }

        /// <summary>
        /// 当前测试状态
        /// </summary>
        public TestStatus CurrentStatus
        {
            get => _currentStatus;
            set => SetProperty(ref _currentStatus, value);
        }

        /// <summary>
        /// 总步骤数
        /// </summary>
        public int TotalSteps
        {
            get => _totalSteps;
            set => SetProperty(ref _totalSteps, value);
        }

        /// <summary>
        /// 当前步骤号
        /// </summary>
        public int CurrentStepNumber
        {
            get => _currentStepNumber;
            set => SetProperty(ref _currentStepNumber, value);
        }

        /// <summary>
        /// 进度百分比 (0-100)
        /// </summary>
        public int ProgressPercentage
        {
            get => _progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }

        /// <summary>
        /// 状态消息
        /// </summary>
        public string? StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string? ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// 测试开始时间
        /// </summary>
        public DateTime StartTime
        {
            get => _startTime;
            set => SetProperty(ref _startTime, value);
        }

        /// <summary>
        /// 测试结束时间
        /// </summary>
        public DateTime? EndTime
        {
            get => _endTime;
            set
            {
                // The change flag that SetProperty returns is ignored, so the next line raises
                // Duration even when EndTime did not change.
                SetProperty(ref _endTime, value);
                // Duration has no backing field, and this is its only change notification;
                // StartTime's setter raises none for it. While EndTime is null, Duration grows
                // with the clock but no notification fires. If EndTime is 150 seconds after
                // StartTime, Duration is 2:30.
                RaisePropertyChanged(nameof(Duration));
            }
        }

        /// <summary>
        /// 测试持续时间
        /// </summary>
        public TimeSpan Duration => EndTime?.Subtract(StartTime) ?? DateTime.Now.Subtract(StartTime);
    }

    /// <summary>
    /// 测试日志项
    /// </summary>
    public class TestLogItem
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 日志级别
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// 日志消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 相关测试步骤
        /// </summary>
        public TestStep? RelatedStep { get; set; }

        /// <summary>
        /// Stamps the local time; Level keeps its default and Message stays null until set.
        /// </summary>
        public TestLogItem()
        {
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// relatedStep defaults to null for messages not tied to a step.
        /// </summary>
        public TestLogItem(LogLevel level, string message, TestStep? relatedStep = null)
        {
            Timestamp = DateTime.Now;
            Level = level;
            Message = message;
            RelatedStep = relatedStep;
        }
    }
}
