/*
 * Publish and subscribe by message type, optionally narrowed to a channel value that must be
 * IEquatable. Handlers register per recipient: synchronous ones take Message types, async ones
 * take AsyncMessage types plus a CancellationToken. Unregistering works by message type, by
 * channel, or for everything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Messaging;

public interface IMessenger
{
    void Send<TMessage>(TMessage message) where TMessage : Message;
    void Send<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : Message where TChannel : IEquatable<TChannel>;
    /// <summary>
    /// The async send constrains the message only to a class, unlike the synchronous Message
    /// requirement.
    /// </summary>
    Task SendAsync<TMessage>(TMessage message) where TMessage : class;
    Task SendAsync<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;
    bool IsRegistered<TMessage>(object recipient) where TMessage : class;
    bool IsRegistered<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;
    void Register<TMessage>(object recipient, Action<object, TMessage> handler) where TMessage : Message;
    void Register<TMessage, TChannel>(object recipient, TChannel channel, Action<object, TMessage> handler) where TMessage : Message where TChannel : IEquatable<TChannel>;
    /// <summary>
    /// Async handlers receive the recipient, the message and a cancellation token, and return a
    /// Task.
    /// </summary>
    void Register<TMessage>(object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage;
    void Register<TMessage, TChannel>(object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage where TChannel : IEquatable<TChannel>;
    void Unregister<TMessage>(object recipient) where TMessage : class;
    void Unregister<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;
    /// <summary>
    /// Drops a recipient's registrations on one channel; the parameterless overload takes no
    /// recipient at all.
    /// </summary>
    void UnregisterAll<TChannel>(object recipient, TChannel channel) where TChannel : IEquatable<TChannel>;
    void UnregisterAll(object recipient);
    void UnregisterAll();
}
