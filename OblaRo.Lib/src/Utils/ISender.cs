using System.ComponentModel;

namespace OblaRo.Utils;

/// <summary>
/// The object an <see cref="AsyncNotifier"/> raises notifications for.
/// </summary>
public interface ISender
{
    /// <summary>
    /// The subscribers of the sender's PropertyChanged event.
    /// </summary>
    PropertyChangedEventHandler? PropertyChanged { get; }

    bool IsNotifyingSynchronously { get; }
}
