/*
 * Supports property-change notification by handing that work to an AsyncNotifier built over this
 * instance. Subclasses set their properties through Notifier, and the scope methods return the
 * notifier's suspension and synchronization scopes.
 */
using OblaRo.Utils;

namespace OblaRo.Messaging;

public class ObservableMessage : Message, INotify
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ObservableMessage()
    {
        Notifier = new AsyncNotifier(this);
    }

    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
    {
        return Notifier.BeginSuspensionScope();
    }

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
    {
        return Notifier.BeginSynchronizationScope();
    }

    protected AsyncNotifier Notifier { get; }

    /// <summary>
    /// These explicit ISender members give the notifier the event delegate and the synchronous-mode
    /// flag without adding public members.
    /// </summary>
    System.ComponentModel.PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChanged;

    bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;
}
