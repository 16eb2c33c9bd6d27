/*
 * Exposes a Viewport through a single read-only property.
 */
namespace OblaRo.Spatial;

public interface IHasViewport
{
    Viewport Viewport {  get; }
}
