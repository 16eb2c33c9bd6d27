using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// The canvas context of the image stamper, where sticker layouts are edited and previewed.
/// </summary>
public interface IImageStamperContext : ICanvasViewModelContext
{
}
