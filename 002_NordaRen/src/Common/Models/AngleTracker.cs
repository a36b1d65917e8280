/*
 * Tracks one target angle while a stream of angle readings passes over it. The first reading
 * within 45° of the target starts tracking. While tracking, the reading closest to the target is
 * kept together with its two values. The first later reading 45° or more away marks the segment
 * captured, and that call returns true. A captured tracker ignores further readings until Reset,
 * because the switch has no Captured case.
 */
namespace NordaRen.Common.Models
{
    using System;

    /// <summary>
    /// 角度段独立跟踪器 - 跟踪单个理论段的探测状态
    /// </summary>
    public class AngleTracker
    {
        public double TargetAngle { get; }
        public AngleTrackState State { get; set; } = AngleTrackState.NotVisited;
        public double BestDistance { get; set; } = double.MaxValue;
        public double BestValue { get; set; } = 0;
        public double BestOtherValue { get; set; } = 0;
        /// <summary>
        /// Not changed by ProcessDataPoint or Reset, so it keeps whatever the caller assigns.
        /// </summary>
        public int CapturedRound { get; set; } = 0;

        public AngleTracker(double targetAngle)
        {
            TargetAngle = targetAngle;
        }

        /// <summary>
        /// Puts the tracker back to its starting state so it can capture again. CapturedRound is
        /// left as it was.
        /// </summary>
        public void Reset()
        {
            State = AngleTrackState.NotVisited;
            BestValue = 0;
            BestOtherValue = 0;
            BestDistance = double.MaxValue;
        }

        /// <summary>
        /// 处理一个数据点，返回是否捕获本段
        /// </summary>
        public bool ProcessDataPoint(double angle, double value, double otherValue)
        {
            double distance = CircularDist(angle, TargetAngle);
            // A reading exactly 45° away does not start tracking, and the same boundary ends
            // tracking below.
            bool isUsable = distance < 45;

            switch (State)
            {
                case AngleTrackState.NotVisited:
                    if (isUsable)
                    {
                        State = AngleTrackState.Tracking;
                        BestDistance = distance;
                        BestValue = value;
                        BestOtherValue = otherValue;
                    }
                    break;

                case AngleTrackState.Tracking:
                    // The reading that ends tracking is not stored, so the Best values always come
                    // from readings inside the 45° window.
                    if (distance >= 45)
                    {
                        State = AngleTrackState.Captured;
                        return true;
                    }
                    else if (distance < BestDistance)
                    {
                        BestDistance = distance;
                        BestValue = value;
                        BestOtherValue = otherValue;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Shortest distance around the circle. For 350 and 10, the raw difference 340 is over 180,
        /// so the result is 20.
        /// </summary>
        public static double CircularDist(double a, double b)
        {
            double diff = Math.Abs(a - b);
            return diff > 180 ? 360 - diff : diff;
        }
    }
}
