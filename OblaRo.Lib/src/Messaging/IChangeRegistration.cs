/*
 * A comparable subscription linking a recipient, handler, record key and message type, invoked
 * with a message and cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Models;

namespace OblaRo.Messaging;

public interface IChangeRegistration : IComparable
{
    public Task Invoke(object message, CancellationToken token);

    object Recipient { get; }
    Delegate Handler { get; }
    RecordKey Key { get; }
    Type MessageType { get; }
}
