using System.ComponentModel;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// An object that raises property change notifications, which can be suspended (held back until
/// the scope ends) or synchronized (raised on the calling thread while the scope is open).
/// </summary>
public interface INotify : INotifyPropertyChanged, ISender
{
    /// <summary>
    /// The event of <see cref="INotifyPropertyChanged"/>; declared again so that it, and not the
    /// sender's handler property, is what a reader of this interface finds.
    /// </summary>
    new event PropertyChangedEventHandler? PropertyChanged;

    NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false);

    NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false);
}
