/*
 * GALMEZO5791 register addresses: configuration, status and password occupy 0 to 7, calibration
 * status, gain, offset and output registers run from 32 to 42, and chip type and firmware version
 * sit at 63 to 65.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// GALMEZO5791寄存器地址
    /// </summary>
    public enum Register_ADD
    {
        Reverse1_ADD = 0,
        Reverse2_ADD = 1,
        Status_ADD = 2,
        Config_ADD = 3,
        Config2_ADD = 4,
        Password_ADD = 5,
        Config3_ADD = 6,
        Config4_ADD = 7,
        CalStatus_ADD = 32,
        FirstGain_ADD = 33,
        FirstXOffset_ADD = 34,
        FirstYOffset_ADD = 35,
        SecondGain_ADD = 36,
        SecondXOffset_ADD = 37,
        SecondYOffset_ADD = 38,
        AngleOffset_ADD = 39,
        AngleOut_ADD = 40,
        PlaneOrXMag_ADD = 41,
        YMag_ADD = 42,
        Chip_Type_ADD = 63,
        FW_Ver_H_ADD = 64,
        FW_Ver_L_ADD = 65
    }
}
