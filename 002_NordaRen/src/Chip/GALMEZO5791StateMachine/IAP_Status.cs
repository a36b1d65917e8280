/*
 * IAP upgrade result codes: zero means success, and every failure kind is negative.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// IAP升级结果
    /// </summary>
    public enum IAP_Status
    {
        CHECK_ERROR = -3,
        RETRY_ERROR = -2,
        TRANS_ERROR = -1,
        OK = 0
    }
}
