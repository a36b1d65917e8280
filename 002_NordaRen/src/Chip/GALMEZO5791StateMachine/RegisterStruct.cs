/*
 * Holds one 16-bit value each for the configuration, calibration status, gain and offset
 * registers; as a struct, it is copied whenever it is assigned.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 寄存器值集合
    /// </summary>
    public struct RegisterStruct
    {
        public ushort reg_config;
        public ushort reg_config2;
        public ushort reg_config3;
        public ushort reg_config4;
        public ushort reg_cal_status;
        public ushort reg_FirstGain;
        public ushort reg_FirstXOffset;
        public ushort reg_FirstYOffset;
        public ushort reg_SecondGain;
        public ushort reg_SecondXOffset;
        public ushort reg_SecondYOffset;
    }
}
