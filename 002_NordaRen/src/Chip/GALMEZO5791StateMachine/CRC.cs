namespace NordaRen.Chip.GALMEZO5791StateMachine
{
    /// <summary>
    /// CRC校验计算委托
    /// </summary>
    /// <param name="data">数据</param>
    /// <param name="length">参与计算的长度</param>
    /// <returns>16位校验值</returns>
    public delegate ushort CRC(byte[] data, int length);
}
