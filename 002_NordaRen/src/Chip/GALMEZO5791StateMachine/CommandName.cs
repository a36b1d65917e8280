/*
 * Numeric command codes for USB communication, grouped by value range: supply and protocol control
 * start at 16, GALMEZO5791 register, calibration and output commands at 85, one IAP set at 112,
 * GALMEZO5701 commands at 128, and GALMEZO5791 IAP commands at 144.
 */
namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// USB通信命令
    /// </summary>
    public enum CommandName
    {
        /// <summary>
        /// None is zero, so it is the value of any CommandName field that has never been assigned.
        /// </summary>
        None = 0,
        ConnectVDD = 16,
        ConnectVSPI = 17,
        DisconnectVDD = 18,
        ChangeProtocol = 19,
        GetFirmwareVersion = 20,
        RegisterParaSave = 21,
        WriteRegister = 85,
        ReadRegister = 86,
        CalibrateStart = 87,
        CalibrateStop = 88,
        OffsetAlign = 89,
        OutputEnable = 90,
        OutputDisable = 91,
        OffsetAlignStop = 92,
        GALMEZO5791_EnterIAP = 93,
        GetMagneticField = 94,
        SCB_IAPStart = 112,
        SCB_IAPWrite = 113,
        SCB_IAPCheck = 114,
        SCB_IAPEnd = 115,
        SCB_QuitIAP = 116,
        SCB_EnterIAP = 117,
        GALMEZO5701_Enable = 128,
        GALMEZO5701_Disable = 129,
        GALMEZO5701_WriteReg = 130,
        GALMEZO5701_ReadReg = 131,
        GALMEZO5701_ReadChipId = 132,
        GALMEZO5701_SoftReset = 133,
        GALMEZO5701_Continuous = 134,
        GALMEZO5701_Single = 135,
        GALMEZO5701_Wakeup = 136,
        GALMEZO5701_Idle = 137,
        GALMEZO5701_ReadFrame = 138,
        GALMEZO5791_IAPStart = 144,
        GALMEZO5791_IAPWrite = 145,
        GALMEZO5791_IAPEnd = 146,
        GALMEZO5791_QuitIAP = 147
    }
}
