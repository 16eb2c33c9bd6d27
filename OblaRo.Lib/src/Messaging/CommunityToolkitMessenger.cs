/*
 * Adapts the CommunityToolkit WeakReferenceMessenger to the application's IMessenger. Each
 * instance creates its own underlying messenger, so only code sharing the same instance can reach
 * each other, and recipients are held weakly. Plain sends and registrations pass straight through.
 * The async path depends on AsyncMessage being a collection request message of Tasks: during Send,
 * each async handler adds its Task as a reply, and SendAsync then returns a task that waits for
 * all of those replies.
 */
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;

namespace OblaRo.Messaging;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMessenger))]
public class CommunityToolkitMessenger : ServiceBase, IMessenger
{
    private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;

	public CommunityToolkitMessenger(Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
	{
        _messenger = new WeakReferenceMessenger();
    }

	public void Send<TMessage>(TMessage message)
        where TMessage : Message
	{
		// Delivery matches the generic TMessage exactly, so a recipient registered for a base
		// message type is not reached.
		_messenger.Send(message);
    }

	public void Send<TMessage, TChannel>(TMessage message, TChannel channel)
        where TMessage : Message
        where TChannel : IEquatable<TChannel>
	{
        _messenger.Send<TMessage, TChannel>(message, channel);
    }

	/// <summary>
	/// AsyncMessage derives from CollectionRequestMessage rather than Message, so async messages
	/// can only be sent through these class-constrained overloads.
	/// </summary>
	public Task SendAsync<TMessage>(TMessage message)
        where TMessage : class
	{
        return TaskHelper.RunChecked(() =>
        {
            _messenger.Send(message);
            // The send runs synchronously first, so every reply is added before WhenAll looks at
            // Responses. The result faults if any reply faults. A message that is not an
            // AsyncMessage gets an already completed task.
            return message is AsyncMessage asyncMessage ? Task.WhenAll(asyncMessage.Responses) : Task.CompletedTask;
        });
    }

    public Task SendAsync<TMessage, TChannel>(TMessage message, TChannel channel)
		where TMessage : class
		where TChannel : IEquatable<TChannel>
	{
        return TaskHelper.RunChecked(() =>
        {
            _messenger.Send<TMessage, TChannel>(message, channel);
            return message is AsyncMessage asyncMessage ? Task.WhenAll(asyncMessage.Responses) : Task.CompletedTask;
        });
    }

	public bool IsRegistered<TMessage>(object recipient)
        where TMessage : class
	{
        return _messenger.IsRegistered<TMessage>(recipient);
    }

	public bool IsRegistered<TMessage, TChannel>(object recipient, TChannel channel)
        where TMessage : class
        where TChannel : IEquatable<TChannel>
	{
        return _messenger.IsRegistered<TMessage, TChannel>(recipient, channel);
    }

	public void Register<TMessage>(object recipient, Action<object, TMessage> handler)
        where TMessage : Message
	{
		// The handler is wrapped with object as the recipient type, so it receives the recipient
		// untyped.
		_messenger.Register(recipient, new MessageHandler<object, TMessage>(handler));
	}

	public void Register<TMessage, TChannel>(object recipient, TChannel channel, Action<object, TMessage> handler)
        where TMessage : Message
        where TChannel : IEquatable<TChannel>
	{
		_messenger.Register<object, TMessage, TChannel>(recipient, channel, new MessageHandler<object, TMessage>(handler));
	}

    public void Register<TMessage>(object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler)
        where TMessage : AsyncMessage
    {
        _messenger.Register(
            recipient,
            new MessageHandler<object, TMessage>((r, message) =>
            {
                // The async handler starts during Send and its Task becomes a reply on the
                // message. It receives the message's own token, which is default when the message
                // was built without one.
                message.Reply(asyncHandler(r, message, message.CancellationToken));
            }));
    }

    public void Register<TMessage, TChannel>(object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler)
        where TMessage : AsyncMessage
        where TChannel : IEquatable<TChannel>
    {
        // Works like the overload above, but the registration only hears messages sent on an equal
        // channel value.
        _messenger.Register(
            recipient,
            channel,
            new MessageHandler<object, TMessage>((r, message) =>
            {
                message.Reply(asyncHandler(r, message, message.CancellationToken));
            }));
    }

    public void Unregister<TMessage>(object recipient)
        where TMessage : class
	{
		_messenger.Unregister<TMessage>(recipient);
    }

	public void Unregister<TMessage, TChannel>(object recipient, TChannel channel)
        where TMessage : class
        where TChannel : IEquatable<TChannel>
	{
		_messenger.Unregister<TMessage, TChannel>(recipient, channel);
    }

	public void UnregisterAll<TChannel>(object recipient, TChannel channel)
        where TChannel : IEquatable<TChannel>
	{
		_messenger.UnregisterAll(recipient, channel);
    }

	public void UnregisterAll(object recipient)
	{
		_messenger.UnregisterAll(recipient);
    }

	public void UnregisterAll()
	{
		// Reset removes every registration for every recipient and channel in this instance.
		_messenger.Reset();
    }
}
