namespace OblaRo.Threading;

/// <summary>
/// The dispatcher of the application's main (UI) thread.
/// </summary>
public interface IMainThreadDispatcher : IDispatcher
{
}
