/*
 * Renders its owning canvas list to the clipboard or a file. The vertical resolution is nullable
 * and defaults to null, and the renderer is reference counted.
 */
using System.Threading.Tasks;

namespace OblaRo.Services;

public interface ICanvasRenderer : IReferenceCounter, IHasCanvasContext, IHasOwner<Drawing.ICanvasList>
{
    Task CopyToClipboard(int? verticalResolution = null);
    Task SaveToFile(string path, int? verticalResolution = null);
}
