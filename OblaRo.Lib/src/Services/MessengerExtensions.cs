/*
 * Adds messenger shortcuts. Notify wraps text, with an optional duration in milliseconds, in a
 * NotificationMessage, sends it and returns it. The four TryRegister overloads register a
 * recipient's handler, with or without a channel: synchronous handlers for Message types, and
 * asynchronous ones taking a CancellationToken for AsyncMessage types.
 */
using Autofac;
using OblaRo.Messaging;
using IMessenger = OblaRo.Messaging.IMessenger;
using System;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public static class MessengerExtensions
    {
        public static NotificationMessage Notify(this IMessenger messenger, string message,
            int? durationMilliseconds = null)
        {
            // A null duration uses the constructor without one.
            var msg = durationMilliseconds == null
                ? new NotificationMessage(message)
                : new NotificationMessage(message, durationMilliseconds.Value);
            messenger.Send(msg);
            return msg;
        }

        /// <summary>
        /// Registers only when the recipient has no registration for this message type. Returns
        /// true when it registered, and false when one already existed or InvalidOperationException
        /// was thrown and swallowed.
        /// </summary>
        public static bool TryRegister<TMessage>(this IMessenger messenger, object recipient,
            Action<object, TMessage> handler)
            where TMessage : Message
        {
            try
            {
                if (!messenger.IsRegistered<TMessage>(recipient))
                {
                    messenger.Register(recipient, handler);
                    return true;
                }
            }
            catch (InvalidOperationException)
            { }
            return false;
        }

        /// <summary>
        /// The existing-registration check and the registration both apply to the given channel.
        /// </summary>
        public static bool TryRegister<TMessage, TChannel>(this IMessenger messenger, object recipient,
            TChannel channel, Action<object, TMessage> handler)
            where TMessage : Message
            where TChannel : IEquatable<TChannel>
        {
            try
            {
                if (!messenger.IsRegistered<TMessage, TChannel>(recipient, channel))
                {
                    messenger.Register(recipient, channel, handler);
                    return true;
                }
            }
            catch (InvalidOperationException)
            { }
            return false;
        }

        /// <summary>
        /// Async form of the same check-then-register.
        /// </summary>
        public static bool TryRegister<TMessage>(this IMessenger messenger, object recipient,
            Func<object, TMessage, System.Threading.CancellationToken, Task> asyncHandler)
            where TMessage : AsyncMessage
        {
            try
            {
                if (!messenger.IsRegistered<TMessage>(recipient))
                {
                    messenger.Register(recipient, asyncHandler);
                    return true;
                }
            }
            catch (InvalidOperationException)
            { }
            return false;
        }

        public static bool TryRegister<TMessage, TChannel>(this IMessenger messenger, object recipient,
            TChannel channel, Func<object, TMessage, System.Threading.CancellationToken, Task> asyncHandler)
            where TMessage : AsyncMessage
            where TChannel : IEquatable<TChannel>
        {
            try
            {
                if (!messenger.IsRegistered<TMessage, TChannel>(recipient, channel))
                {
                    messenger.Register(recipient, channel, asyncHandler);
                    return true;
                }
            }
            catch (InvalidOperationException)
            { }
            return false;
        }
    }
}
