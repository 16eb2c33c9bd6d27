using OblaRo.Media;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model to edit optimization parameters.
/// </summary>
public interface IOptimizeMediaViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets the optimizer to use optimized media.
	/// </summary>
	IMediaOptimizerParameters OptimizerParameters { get; set; }
}
