using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a context service with regard to drawing objects.
/// </summary>
public interface ICanvasViewModelContext : ICanvasContext, IHasDispatcher, IViewModelContext
{
	/// <summary>
	/// Gets the application message dispatcher.
	/// </summary>
	IMessenger AppMessenger { get; }

	/// <summary>
	/// Gets the service for accessing the current environment.
	/// </summary>
	ICaseProvider Case { get; }

	/// <summary>
	/// Gets the service for accessing file-related tasks.
	/// </summary>
	IFileManager FileManager { get; }

	/// <summary>
	/// Gets the visible view models.
	/// </summary>
	IEnumerable<ICanvasViewModel> VisibleViewModels { get; }

	/// <summary>
	/// Gets the view models in this context.
	/// </summary>
	IReadOnlyObservableList<ICanvasViewModel> ViewModels { get; }

	/// <summary>
	/// Creates a new model for the timeline.
	/// </summary>
	ITimelineViewModel CreateTimelineModel();

	/// <summary>
	/// Creates a new renderer on this context's dispatcher.
	/// </summary>
	IRenderer CreateRenderer();

	/// <summary>
	/// Creates a new model for tuning.
	/// </summary>
	ITuningViewModel CreateTuningModel();

	/// <summary>
	/// Registers the given view model.
	/// </summary>
	void RegisterViewModel(ICanvasViewModel viewModel);

	/// <summary>
	/// Unregisters the given view model.
	/// </summary>
	void UnregisterViewModel(ICanvasViewModel viewModel);
}
