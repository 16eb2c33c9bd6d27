namespace OblaRo.Threading;

/// <summary>
/// The dispatcher of the thread that presentation work runs on, apart from the UI and view-model
/// threads.
/// </summary>
public interface IPresentationDispatcher : IDispatcher
{
}
