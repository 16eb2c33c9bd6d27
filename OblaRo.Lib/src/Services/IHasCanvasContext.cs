/*
 * Marks an object that exposes the ICanvasContext it works in.
 */
namespace OblaRo.Services;

public interface IHasCanvasContext
{
    ICanvasContext CanvasContext { get; }
}
