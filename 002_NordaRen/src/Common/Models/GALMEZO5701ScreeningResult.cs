/*
 * Holds one row of chip screening output: a sequence number, chip ID, measured X/Y amplitude and
 * offset, gain ratio, plane-field range, three per-criterion pass flags, an overall verdict and a
 * test time. Every setter goes through SetProperty, so a bound grid row refreshes only when a
 * value actually differs. The class computes nothing. The flags and IsQualified are independent
 * stored values, so whoever fills the row must set them consistently with the numbers.
 */
namespace NordaRen.Common.Models
{
    using System;
    using Prism.Mvvm;

    /// <summary>
    /// GALMEZO5701芯片筛选结果模型
    /// </summary>
    public class GALMEZO5701ScreeningResult : BindableBase
    {
        /// <summary>
        /// Row number for display. It is not derived from the list position.
        /// </summary>
        private int _index;
        private string _chipId;
        private double _xAmplitude;
        private double _yAmplitude;
        private double _xOffset;
        private double _yOffset;
        /// <summary>
        /// Stored as given. It is not recalculated from XAmplitude and YAmplitude.
        /// </summary>
        private double _gainRatio;
        /// <summary>
        /// Both plane-field values are plain stored numbers. They are not checked against each
        /// other here.
        /// </summary>
        private double _planeFieldMin;
        private double _planeFieldMax;
        /// <summary>
        /// Each pass flag defaults to false until assigned, so an unfilled row reads as failing
        /// every criterion.
        /// </summary>
        private bool _isGainPass;
        private bool _isOffsetPass;
        private bool _isPlaneFieldPass;
        private bool _isQualified;
        /// <summary>
        /// Stays DateTime.MinValue if never assigned.
        /// </summary>
        private DateTime _testTime;

        /// <summary>
        /// 序号
        /// </summary>
        public int Index { get => _index; set => SetProperty(ref _index, value); }

        /// <summary>
        /// 芯片ID
        /// </summary>
        public string ChipId { get => _chipId; set => SetProperty(ref _chipId, value); }

        /// <summary>
        /// X轴增益
        /// </summary>
        public double XAmplitude { get => _xAmplitude; set => SetProperty(ref _xAmplitude, value); }

        /// <summary>
        /// Y轴增益
        /// </summary>
        public double YAmplitude { get => _yAmplitude; set => SetProperty(ref _yAmplitude, value); }

        /// <summary>
        /// X轴偏移
        /// </summary>
        public double XOffset { get => _xOffset; set => SetProperty(ref _xOffset, value); }

        /// <summary>
        /// Y轴偏移
        /// </summary>
        public double YOffset { get => _yOffset; set => SetProperty(ref _yOffset, value); }

        /// <summary>
        /// 增益比
        /// </summary>
        public double GainRatio { get => _gainRatio; set => SetProperty(ref _gainRatio, value); }

        /// <summary>
        /// 平面场最小值
        /// </summary>
        public double PlaneFieldMin { get => _planeFieldMin; set => SetProperty(ref _planeFieldMin, value); }

        /// <summary>
        /// 平面场最大值
        /// </summary>
        public double PlaneFieldMax { get => _planeFieldMax; set => SetProperty(ref _planeFieldMax, value); }

        /// <summary>
        /// 增益是否在合格范围内
        /// </summary>
        public bool IsGainPass { get => _isGainPass; set => SetProperty(ref _isGainPass, value); }

        /// <summary>
        /// 偏移是否在合格范围内
        /// </summary>
        public bool IsOffsetPass { get => _isOffsetPass; set => SetProperty(ref _isOffsetPass, value); }

        /// <summary>
        /// 平面场是否在合格范围内
        /// </summary>
        public bool IsPlaneFieldPass { get => _isPlaneFieldPass; set => SetProperty(ref _isPlaneFieldPass, value); }

        /// <summary>
        /// 综合筛选结果（合格/不合格）
        /// </summary>
        public bool IsQualified { get => _isQualified; set => SetProperty(ref _isQualified, value); }

        /// <summary>
        /// 测试时间
        /// </summary>
        public DateTime TestTime { get => _testTime; set => SetProperty(ref _testTime, value); }
    }
}
