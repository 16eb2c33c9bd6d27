namespace OblaRo.Threading;

/// <summary>
/// The dispatcher of the thread that view models run their work on.
/// </summary>
public interface IViewModelThreadDispatcher : IDispatcher
{
}
