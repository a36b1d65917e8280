/*
 * Byte-sized GALMEZO5701 register addresses: status and OTP access from 6 to 11, chip ID at 13,
 * then offsets, sensitivities, thresholds, gain and configuration from 20 to 31.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// GALMEZO5701寄存器地址
    /// </summary>
    public enum Register_ADD_GALMEZO5701 : byte
    {
        STATUS = 6,
        OTP_READ = 7,
        OTP_PROG = 8,
        OTP_ADDR = 10,
        OTP_DIN = 11,
        CHIP_ID = 13,
        OFFSET_X = 20,
        OFFSET_Y = 21,
        OFFSET_Z = 22,
        SENS_XY = 23,
        SENS_Z = 24,
        WXY_TH = 25,
        WZ_TH = 26,
        GAIN_ADJ = 27,
        CONFIG1 = 28,
        CONFIG2 = 29,
        CONFIG3 = 30,
        PUSH_CFG = 31
    }
}
