/*
 * Holds the four tunable settings for angle-error calibration. Each setter goes through
 * SetProperty, so bound views are notified only when the value really changes. Newtonsoft
 * serializes each setting under its own name. A field missing from the JSON keeps its initializer
 * default.
 */
namespace NordaRen.Common.Models
{
    using Newtonsoft.Json;
    using Prism.Mvvm;

    /// <summary>
    /// GALMEZO5701角误差校准配置参数
    /// </summary>
    public class GALMEZO5701AngleErrorConfig : BindableBase
    {
        /// <summary>
        /// Defaults are 20 stable readings, 1.0 tolerance, a 4 ms sampling interval and a 5.0° pass
        /// threshold.
        /// </summary>
        private int _stabilityCount = 20;
        private double _stabilityTolerance = 1.0;
        private int _samplingIntervalMs = 4;
        private double _maxErrorThreshold = 5.0;

        /// <summary>
        /// 稳定点计数：读取N次有效数据后才记为稳定点
        /// </summary>
        [JsonProperty("StabilityCount")]
        public int StabilityCount
        {
            get => _stabilityCount;
            set => SetProperty(ref _stabilityCount, value);
        }

        /// <summary>
        /// 稳定容差：连续读取角度偏差范围
        /// </summary>
        [JsonProperty("StabilityTolerance")]
        public double StabilityTolerance
        {
            get => _stabilityTolerance;
            set => SetProperty(ref _stabilityTolerance, value);
        }

        /// <summary>
        /// 采样间隔（毫秒）
        /// </summary>
        [JsonProperty("SamplingIntervalMs")]
        public int SamplingIntervalMs
        {
            get => _samplingIntervalMs;
            set => SetProperty(ref _samplingIntervalMs, value);
        }

        /// <summary>
        /// 最大误差阈值（度）：角误差合格线，默认5.0°
        /// </summary>
        [JsonProperty("MaxErrorThreshold")]
        public double MaxErrorThreshold
        {
            get => _maxErrorThreshold;
            set => SetProperty(ref _maxErrorThreshold, value);
        }
    }
}
