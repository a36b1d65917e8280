/*
 * Byte-sized channel bits, one per channel; ALL is 15, which equals 1+2+4+8.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// GALMEZO5701测量通道选择掩码
    /// </summary>
    public enum GALMEZO5701_SelMask : byte
    {
        T = 1,
        X = 2,
        Y = 4,
        Z = 8,
        ALL = 15
    }
}
