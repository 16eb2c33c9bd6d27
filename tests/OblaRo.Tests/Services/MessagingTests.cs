/*
 * Checks that the messenger hands a sent message to its registered recipient, that SendAsync
 * awaits the async handler, and that unregistering removes the recipient.
 */
using OblaRo.Messaging;
using OblaRo.Services;
using Xunit;

namespace OblaRo.Tests.Services;

public class MessagingTests
{
    [Fact]
    public async Task Messenger_delivers_to_its_subscriber_and_awaits_the_reply()
    {
        var messenger = new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => null!));
        var recipient = new object();
        var replied = new TaskCompletionSource<bool>();
        messenger.Register<MainViewReadyMessage>(recipient, async (r, m, ct) =>
        {
            await Task.Yield();
            replied.SetResult(r == recipient);
        });

        await messenger.SendAsync(new MainViewReadyMessage());

        // IsCompleted holds only because SendAsync awaited the handler past its Task.Yield; Result
        // is true when the handler got the registered recipient.
        Assert.True(replied.Task.IsCompleted && replied.Task.Result);
        messenger.UnregisterAll(recipient);
        Assert.False(messenger.IsRegistered<MainViewReadyMessage>(recipient));
    }
}
