// Stand-in for MvvmCross (not served by the package registry): a started task, kept so others can wait on it.
namespace MvvmCross.ViewModels;

public sealed class MvxNotifyTask
{
    private MvxNotifyTask(Task task)
    {
        Task = task;
    }

    public Task Task { get; }

    /// <summary>Starts func; an exception it throws before its first await ends up in Task.</summary>
    public static MvxNotifyTask Create(Func<Task> func)
    {
        try
        {
            return new MvxNotifyTask(func());
        }
        catch (Exception ex)
        {
            var failed = new TaskCompletionSource<bool>();
            failed.SetException(ex);
            return new MvxNotifyTask(failed.Task);
        }
    }
}
