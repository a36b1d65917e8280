namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// 设备异常断开处理委托
    /// </summary>
    public delegate void DeviceCrushHandle();
}
