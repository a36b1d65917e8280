using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// SCB模式同步事件：true 表示GALMEZO5701已使能
    /// </summary>
    public class SCBModeSyncEvent : PubSubEvent<bool>
    {
    }
}
