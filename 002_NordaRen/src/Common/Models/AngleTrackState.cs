namespace NordaRen.Common.Models
{
    /// <summary>
    /// Segment-level tracking state for the 360° capture system.
    /// </summary>
    public enum AngleTrackState
    {
        /// <summary>Segment never visited — show empty query</summary>
        NotVisited,

        /// <summary>Segment actively being tracked — show live readings</summary>
        Tracking,

        /// <summary>Segment successfully captured — show history</summary>
        Captured
    }
}
