namespace OblaRo.Threading;

/// <summary>
/// The dispatcher of the thread that writes images.
/// </summary>
public interface IImageWriterDispatcher : IDispatcher
{
}
