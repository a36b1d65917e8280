namespace NordaRen.Events
{
    /// <summary>
    /// 字符串数据参数
    /// </summary>
    public class StringDataEventArgs
    {
        /// <summary>
        /// 数据
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// 发布来源
        /// </summary>
        public string Source { get; set; }
    }
}
