namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 芯片类型
    /// </summary>
    public enum Chip_Type
    {
        /// <summary>
        /// Explicit value 3; casting any other number gives an unnamed value.
        /// </summary>
        GALMEZO5791 = 3
    }
}
