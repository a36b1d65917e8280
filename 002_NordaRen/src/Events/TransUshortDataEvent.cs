using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// 传递16位数据事件
    /// </summary>
    public class TransUshortDataEvent : PubSubEvent<UshortDataEventArgs>
    {
    }

    /// <summary>
    /// 传递16位数据事件参数
    /// </summary>
    public class UshortDataEventArgs
    {
        /// <summary>
        /// 数据
        /// </summary>
        public ushort Data { get; set; }
        /// <summary>
        /// 发布来源
        /// </summary>
        public string Source { get; set; }
    }
}
