namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that writes content to an image file.
/// </summary>
public interface IImageStamperPreviewViewModel : ICanvasViewModel
{
	/// <summary>
	/// Gets or sets the preview scale, which matches the scale of the preview pane so it appears
	/// as it will appear when saved to disk.
	/// </summary>
	float PreviewScale { get; set; }
}
