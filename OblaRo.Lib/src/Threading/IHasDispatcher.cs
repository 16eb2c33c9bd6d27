/*
 * Exposes an IDispatcher through one read-only property.
 */
namespace OblaRo.Threading;

public interface IHasDispatcher
{
    IDispatcher Dispatcher  { get; }
}
