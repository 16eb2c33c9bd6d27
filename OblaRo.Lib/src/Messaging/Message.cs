/*
 * Defines the message base types. Message is the plain base, and AsyncMessage is a collection
 * request message whose replies are Tasks and which can be tied to a cancellation token.
 * AppMessage and AppAsyncMessage derive from these two without adding members.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace OblaRo.Messaging;

public class AppMessage : Message
{
}

public class AppAsyncMessage : AsyncMessage
{
}

public class AsyncMessage : CollectionRequestMessage<Task>
{
    protected readonly CancellationTokenSource _cancellationTokenSource;

    public AsyncMessage()
    {
    }

    public AsyncMessage(CancellationToken cancellationToken)
    {
        // A default token creates no source, so CancellationToken then returns default, which can
        // never be cancelled.
        if (cancellationToken != default)
        {
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
    }

    public CancellationToken CancellationToken => _cancellationTokenSource?.Token ?? default;
}

public class Message
{
}
