using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// 传递芯片状态事件
    /// </summary>
    public class TransChipStatusDataEvent : PubSubEvent<ChipStatusDataEventArgs>
    {
    }

    /// <summary>
    /// 传递芯片状态事件参数
    /// </summary>
    public class ChipStatusDataEventArgs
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
