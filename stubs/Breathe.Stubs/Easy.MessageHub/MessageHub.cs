// Stand-in for the Easy.MessageHub package, which no registry here serves.
// Only the members the project calls: Subscribe<T>(Action<T>), Unsubscribe(Guid) and Publish<T>(T).
namespace Easy.MessageHub;

public interface IMessageHub
{
    Guid Subscribe<T>(Action<T> action);
    void Unsubscribe(Guid token);
    void Publish<T>(T message);
}

public class MessageHub : IMessageHub
{
    private readonly List<(Guid Token, Type Type, Action<object> Action)> _subscriptions = new();

    public Guid Subscribe<T>(Action<T> action)
    {
        var token = Guid.NewGuid();
        lock (_subscriptions)
        {
            _subscriptions.Add((token, typeof(T), o => action((T)o)));
        }
        return token;
    }

    public void Unsubscribe(Guid token)
    {
        lock (_subscriptions)
        {
            _subscriptions.RemoveAll(s => s.Token == token);
        }
    }

    /// <summary>
    /// Hands the message to every subscriber whose type the message is assignable to.
    /// </summary>
    public void Publish<T>(T message)
    {
        if (message is null) return;
        List<(Guid Token, Type Type, Action<object> Action)> subscriptions;
        lock (_subscriptions)
        {
            subscriptions = _subscriptions.Where(s => s.Type.IsInstanceOfType(message)).ToList();
        }
        foreach (var subscription in subscriptions)
        {
            subscription.Action(message);
        }
    }
}
