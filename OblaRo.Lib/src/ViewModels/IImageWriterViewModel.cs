using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that writes content to an image file.
/// </summary>
public interface IImageWriterViewModel : ICanvasViewModel
{
	/// <summary>
	/// Gets the settings to use for this view model.
	/// </summary>
	ImageWriterSettings Settings { get; }

	/// <summary>
	/// Gets or sets the content to display within this view.
	/// </summary>
	ICanvasList Content { get; set; }
}
