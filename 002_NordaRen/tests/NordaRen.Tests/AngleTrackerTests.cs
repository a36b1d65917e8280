/*
 * Tests an AngleTracker aimed at 350 degrees. Distances wrap across 0, so 20 is 30 degrees away.
 * Tracking starts inside range, keeps the closest point's values, and captures once a point falls
 * outside the 45-degree range. After capture, later points change nothing.
 */
using NordaRen.Common.Models;
using Xunit;

namespace NordaRen.Tests
{
    public class AngleTrackerTests
    {
        [Fact]
        public void SegmentIsCapturedOnlyAfterTrackedThenLeft()
        {
            var tracker = new AngleTracker(350);

            Assert.False(tracker.ProcessDataPoint(100, 1, 1));   // 远离目标：不开始跟踪
            Assert.Equal(AngleTrackState.NotVisited, tracker.State);
            Assert.False(tracker.ProcessDataPoint(20, 5, 6));    // 跨越0度，距离30度：开始跟踪
            Assert.False(tracker.ProcessDataPoint(355, 7, 8));   // 更近：记录最佳值
            Assert.False(tracker.ProcessDataPoint(340, 9, 9));   // 较远但仍在范围内：最佳值不变
            // 290 is 60 degrees from 350, so this point leaves the range and triggers capture. The
            // best values stay those from 355, at distance 5.
            Assert.True(tracker.ProcessDataPoint(290, 0, 0));    // 离开45度范围：捕获

            Assert.Equal(AngleTrackState.Captured, tracker.State);
            Assert.Equal((7d, 8d, 5d), (tracker.BestValue, tracker.BestOtherValue, tracker.BestDistance));
            Assert.False(tracker.ProcessDataPoint(350, 1, 1));   // 捕获后不再变化
        }
    }
}
