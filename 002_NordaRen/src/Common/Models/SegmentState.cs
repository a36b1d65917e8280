namespace NordaRen.Common.Models
{
    /// <summary>
    /// Logical segment-level state for mobile-app-style 360° tracking UI.
    /// </summary>
    public enum SegmentState
    {
        /// <summary>Not yet visited — empty query, no yaw display</summary>
        Pending,

        /// <summary>Currently tracking — live data from tracking buffer</summary>
        Tracking,

        /// <summary>Captured — controlled capture completed, show history data</summary>
        Captured
    }
}
