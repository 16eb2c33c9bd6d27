// Stand-in for MvvmCross (not served by the package registry): a message and the object that sent it.
namespace MvvmCross.Plugin.Messenger;

public abstract class MvxMessage
{
    protected MvxMessage(object sender)
    {
        Sender = sender;
    }

    public object Sender { get; }
}
