/*
 * Flag bits for chip state that can be combined with bitwise OR; Idle is zero, meaning no flag is
 * set.
 */
using System;

namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 芯片状态标志
    /// </summary>
    [Flags]
    public enum Chip_Status
    {
        Idle = 0,
        Programing = 1,
        Outputting = 2,
        AxisCalibrating = 4,
        Sleeping = 16,
        Error_Magnetic = 16384,
        Non_Magnetic = 32768
    }
}
