/*
 * Selects the GALMEZO5791 link; I2C is zero and therefore the default.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// GALMEZO5791通信方式
    /// </summary>
    public enum GALMEZO5791CommMethod
    {
        I2C = 0,
        UART = 1
    }
}
