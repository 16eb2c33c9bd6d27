/*
 * Pairs a recipient, a RecordKey and a handler delegate for one message type, so the change
 * messenger can store registrations without knowing their generic types and later pass an untyped
 * message to Invoke. The generic subclass accepts either a synchronous Action or an asynchronous
 * Func. Invoke reports every outcome as a Task instead of throwing.
 */
namespace OblaRo.Messaging;

public class ChangeRegistration<TMessage> : ChangeRegistration
{
    public ChangeRegistration(object recipient, RecordKey key, Action<object, TMessage> handler)
        : base(recipient, key, typeof(TMessage), handler)
    {
    }
    public ChangeRegistration(object recipient, RecordKey key, Func<object, TMessage, CancellationToken, Task> handler)
        : base(recipient, key, typeof(TMessage), handler)
    {
    }
    public override Task Invoke(object message, CancellationToken token)
    {
        // A message of the wrong type does not throw here; it returns a faulted task, which
        // awaiting callers and fault handlers then observe.
        if (message is not TMessage msg)
        {
            return Task.FromException(new ArgumentOutOfRangeException());
        }

        try
        {
            switch (Handler)
            {
                case Action<object, TMessage> syncHandler:
                {
                    syncHandler.Invoke(Recipient, msg);
                    return Task.CompletedTask;
                }
                case Func<object, TMessage, CancellationToken, Task> asyncHandler:
                {
                    return asyncHandler.Invoke(Recipient, msg, token);
                }
                default:
                {
                    throw new InvalidOperationException("Unknown handler delegate type.");
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Task.FromCanceled(token);
        }
        catch (Exception e)
        {
            return Task.FromException(e);
        }
    }
}

public abstract class ChangeRegistration : IChangeRegistration, IComparable
{
    public object Recipient { get; }
    public RecordKey Key { get; }
    public Type MessageType { get; }
    public Delegate Handler { get; }
    public abstract Task Invoke(object message, CancellationToken token);

    protected ChangeRegistration(object recipient, RecordKey key, Type messageType, Delegate handler)
    {
        Handler = handler;
        Key = key;
        MessageType = messageType;
        Recipient = recipient;
    }

    /// <summary>
    /// Ordering is by RecordKey alone. Any object that is not a registration compares as smaller,
    /// so this instance sorts after it.
    /// </summary>
    public int CompareTo(object? obj)
    {
        return (obj is not ChangeRegistration other) ?
            1 : RecordKey.Compare(Key, other.Key);
    }
}
