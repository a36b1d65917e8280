/*
 * Power channel numbers: VSPI is 0, and VDD1 to VDD3 are 1 to 3.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 电源通道编号
    /// </summary>
    public enum VDD_Index
    {
        VSPI_Index = 0,
        VDD1_Index = 1,
        VDD2_Index = 2,
        VDD3_Index = 3
    }
}
