using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// 传递进度数据事件
    /// </summary>
    public class TransProgressDataEvent : PubSubEvent<ProgressDataEventArgs>
    {
    }

    /// <summary>
    /// 传递进度数据事件参数
    /// </summary>
    public class ProgressDataEventArgs
    {
        /// <summary>
        /// 数据
        /// </summary>
        public double Data { get; set; }
        /// <summary>
        /// 发布来源
        /// </summary>
        public string Source { get; set; }
    }
}
