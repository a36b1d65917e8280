using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// 传递整型数据事件
    /// </summary>
    public class TransIntDataEvent : PubSubEvent<IntDataEventArgs>
    {
    }

    /// <summary>
    /// 传递整型数据事件参数
    /// </summary>
    public class IntDataEventArgs
    {
        /// <summary>
        /// 数据
        /// </summary>
        public int Data { get; set; }
        /// <summary>
        /// 发布来源
        /// </summary>
        public string Source { get; set; }
    }
}
