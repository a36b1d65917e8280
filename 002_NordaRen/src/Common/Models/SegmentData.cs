/*
 * Provides two bindable records for the ring chart. SegmentData holds one segment's measurement:
 * its index, theoretical and measured angle, error, averaged raw and calibrated X/Y, and state.
 * CirclePointData holds where a point is drawn on the canvas, plus the state and error used to
 * style it, and links back to a segment through SegmentIndex. Every setter goes through
 * SetProperty, so only real changes notify bound views. Neither class computes anything.
 */
namespace NordaRen.Common.Models
{
    using Prism.Mvvm;

    /// <summary>
    /// 环形图段数据 - 每个段存储1度的角度范围产生的数据
    /// 继承BindableBase实现属性变更通知
    /// </summary>
    public class SegmentData : BindableBase
    {
        private int _index;
        /// <summary>
        /// The reference angle the segment is compared against.
        /// </summary>
        private double _theoreticalAngle;
        /// <summary>
        /// Set by whoever averages the segment's readings. It is zero until then.
        /// </summary>
        private double _actualAngle;
        /// <summary>
        /// Stored, not derived, so it stays stale unless reassigned whenever ActualAngle or
        /// TheoreticalAngle changes.
        /// </summary>
        private double _angleError;
        /// <summary>
        /// The raw averages and the calibrated averages are separate pairs, so one can be updated
        /// without the other.
        /// </summary>
        private double _xRawAvg;
        private double _yRawAvg;
        private double _xCalAvg;
        private double _yCalAvg;
        /// <summary>
        /// State changes here are what a bound colour converter reacts to.
        /// </summary>
        private SegmentState _state;

        /// <summary>
        /// 段索引 (0-359)
        /// </summary>
        public int Index { get => _index; set => SetProperty(ref _index, value); }

        /// <summary>
        /// 理论角度 (0-360)
        /// </summary>
        public double TheoreticalAngle { get => _theoreticalAngle; set => SetProperty(ref _theoreticalAngle, value); }

        /// <summary>
        /// 探测角度 (该段实测的平均角度)
        /// </summary>
        public double ActualAngle { get => _actualAngle; set => SetProperty(ref _actualAngle, value); }

        /// <summary>
        /// 角度误差 = ActualAngle - TheoreticalAngle
        /// </summary>
        public double AngleError { get => _angleError; set => SetProperty(ref _angleError, value); }

        /// <summary>
        /// 平均X原始值
        /// </summary>
        public double XRawAvg { get => _xRawAvg; set => SetProperty(ref _xRawAvg, value); }

        /// <summary>
        /// 平均Y原始值
        /// </summary>
        public double YRawAvg { get => _yRawAvg; set => SetProperty(ref _yRawAvg, value); }

        /// <summary>
        /// 平均X校准值
        /// </summary>
        public double XCalAvg { get => _xCalAvg; set => SetProperty(ref _xCalAvg, value); }

        /// <summary>
        /// 平均Y校准值
        /// </summary>
        public double YCalAvg { get => _yCalAvg; set => SetProperty(ref _yCalAvg, value); }

        /// <summary>
        /// 段状态：Pending / Tracking / Captured
        /// </summary>
        public SegmentState State { get => _state; set => SetProperty(ref _state, value); }
    }

    /// <summary>
    /// 环形图圆周上的点数据
    /// </summary>
    public class CirclePointData : BindableBase
    {
        /// <summary>
        /// The canvas position of the point's element, as left and top offsets.
        /// </summary>
        private double _canvasLeft;
        private double _canvasTop;
        /// <summary>
        /// This copy of the segment state is independent of SegmentData.State, so both must be set
        /// for the chart and the segment data to agree.
        /// </summary>
        private SegmentState _state;
        private double _angleError;
        /// <summary>
        /// Matches SegmentData.Index of the segment this point stands for.
        /// </summary>
        private int _segmentIndex;

        /// <summary>
        /// X轴左边界坐标
        /// </summary>
        public double CanvasLeft { get => _canvasLeft; set => SetProperty(ref _canvasLeft, value); }

        /// <summary>
        /// Y轴上边界坐标
        /// </summary>
        public double CanvasTop { get => _canvasTop; set => SetProperty(ref _canvasTop, value); }

        /// <summary>
        /// 段状态：Pending / Tracking / Captured
        /// </summary>
        public SegmentState State { get => _state; set => SetProperty(ref _state, value); }

        /// <summary>
        /// 角度误差
        /// </summary>
        public double AngleError { get => _angleError; set => SetProperty(ref _angleError, value); }

        /// <summary>
        /// 所属段索引 (0-359)
        /// </summary>
        public int SegmentIndex { get => _segmentIndex; set => SetProperty(ref _segmentIndex, value); }
    }
}
