namespace OblaRo.Threading;

/// <summary>
/// The dispatcher of the thread that prints.
/// </summary>
public interface IPrintDispatcher : IDispatcher
{
}
