/*
 * Holds an optional notifier so callers can await Send even when no notifier was given.
 */
using System.Threading.Tasks;

namespace OblaRo.Services;

public class PendingRepositoryNotifications
{
    public PendingRepositoryNotifications(RecordChangeNotifier rcn) 
    {
        _rcn = rcn;
    }

    private RecordChangeNotifier _rcn;

    public Task Send()
    {
        // If _rcn is null or Notify returns null, a completed task is returned.
        return _rcn?.Notify() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Shared instance with no notifier.
    /// </summary>
    public static PendingRepositoryNotifications Empty { get; } = new PendingRepositoryNotifications(null);

}
