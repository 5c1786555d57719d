// Stand-in for Prism's event aggregator (Prism.Events): one event object per type, published to
// every subscriber on the publishing thread.
namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : class, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, object> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : class, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var found))
            {
                found = new TEvent();
                _events[typeof(TEvent)] = found;
            }

            return (TEvent)found;
        }
    }
}

public class PubSubEvent<TPayload>
{
    private readonly List<Action<TPayload>> _subscribers = new();

    /// <summary>Disposing the returned token unsubscribes.</summary>
    public IDisposable Subscribe(Action<TPayload> action)
    {
        lock (_subscribers)
        {
            // Unlike Prism, whose Subscribe(action) holds the subscriber only weakly by default,
            // this stub keeps a strong reference until the token is disposed.
            _subscribers.Add(action);
        }

        return new Token(() =>
        {
            lock (_subscribers)
            {
                _subscribers.Remove(action);
            }
        });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber(payload);
        }
    }

    private sealed class Token(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
