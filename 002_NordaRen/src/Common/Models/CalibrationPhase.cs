namespace NordaRen.Common.Models
{
    /// <summary>
    /// Calibration workflow phase state machine.
    /// </summary>
    public enum CalibrationPhase
    {
        /// <summary>Before any calibration — no data collected</summary>
        Idle,

        /// <summary>Round 1 (CW) actively collecting points</summary>
        Round1Collecting,

        /// <summary>Round 1 complete, waiting to start Round 2</summary>
        Round1Complete,

        /// <summary>Round 2 (CCW) actively collecting points</summary>
        Round2Collecting,

        /// <summary>Full two-round calibration complete</summary>
        Complete
    }
}
