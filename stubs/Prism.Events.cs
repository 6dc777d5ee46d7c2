// Stand-in for Prism's event aggregator (Prism.Events), which no registry here serves.
namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public abstract class EventBase
{
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = [];

    /// <summary>
    /// Subscribers are held by strong reference and no token is returned, unlike Prism, whose
    /// Subscribe returns a SubscriptionToken and by default keeps only a weak reference.
    /// </summary>
    public void Subscribe(Action<TPayload> action)
    {
        lock (_subscribers) _subscribers.Add(action);
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers) subscribers = [.. _subscribers];
        foreach (var subscriber in subscribers) subscriber(payload);
    }
}
