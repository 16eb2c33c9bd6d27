using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// The canvas context that image files are drawn in (off screen, on the image writer's thread).
/// </summary>
public interface IImageWriterContext : ICanvasViewModelContext
{
}
