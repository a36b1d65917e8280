// Stand-in for Prism.Core's Prism.Events (Prism is not served by the package registry).
namespace Prism.Events
{
  /// <summary>
  /// 事件聚合器接口
  /// </summary>
  public interface IEventAggregator
  {
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
  }

  /// <summary>
  /// 事件聚合器：每种事件一个实例
  /// </summary>
  public class EventAggregator : IEventAggregator
  {
    private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
      lock (_events)
      {
        if (!_events.TryGetValue(typeof(TEventType), out var existing))
        {
          existing = new TEventType();
          _events[typeof(TEventType)] = existing;
        }
        return (TEventType)existing;
      }
    }
  }

  /// <summary>
  /// 订阅凭据
  /// </summary>
  public class SubscriptionToken
  {
  }

  /// <summary>
  /// 事件基类
  /// </summary>
  public abstract class EventBase
  {
  }

  /// <summary>
  /// 发布/订阅事件，订阅者在发布者的线程上被调用
  /// </summary>
  public class PubSubEvent<TPayload> : EventBase
  {
    private readonly List<(Action<TPayload> Action, SubscriptionToken Token)> _subscribers = new List<(Action<TPayload>, SubscriptionToken)>();

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
      var token = new SubscriptionToken();
      // This stub keeps a strong reference to each subscriber, while Prism's default subscription
      // keeps only a weak one, so a subscriber that never unsubscribes can be collected there but
      // stays alive here.
      lock (_subscribers) _subscribers.Add((action, token));
      return token;
    }

    public void Unsubscribe(Action<TPayload> subscriber)
    {
      lock (_subscribers) _subscribers.RemoveAll(s => s.Action == subscriber);
    }

    public void Unsubscribe(SubscriptionToken token)
    {
      lock (_subscribers) _subscribers.RemoveAll(s => s.Token == token);
    }

    public void Publish(TPayload payload)
    {
      Action<TPayload>[] actions;
      lock (_subscribers) actions = _subscribers.Select(s => s.Action).ToArray();
      foreach (var action in actions) action(payload);
    }
  }
}
