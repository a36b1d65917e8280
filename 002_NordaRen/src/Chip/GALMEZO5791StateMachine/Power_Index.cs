/*
 * Supply voltage choices numbered from one, so zero matches no member.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 供电电压选择
    /// </summary>
    public enum Power_Index
    {
        Power5V5 = 1,
        Power5V = 2,
        Power3V3 = 3
    }
}
