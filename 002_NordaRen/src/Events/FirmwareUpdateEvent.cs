using Prism.Events;

namespace NordaRen.Events
{
    /// <summary>
    /// 固件更新事件：true 开始更新，false 更新结束
    /// </summary>
    public class FirmwareUpdateEvent : PubSubEvent<bool>
    {
    }
}
