using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model whose main content is a canvas.
/// </summary>
public interface ICanvasViewModel : IViewModel, IHasCanvasContext, ICanUndo, ICanTransformToScreen
{
	/// <summary>
	/// Occurs when the visible content has changed.
	/// </summary>
	event EventHandler<ItemEventArgs<ICanvasList>> ContentChanged;

	/// <summary>
	/// Occurs when the available project resolution has changed.
	/// </summary>
	event EventHandler<ValueChangeEventArgs<Size>> AvailableResolutionChanged;

	/// <summary>
	/// Occurs when the transform to screen space has changed.
	/// </summary>
	event EventHandler TransformChanged;

	/// <summary>
	/// Sets the next pane (waveform, video, current page) as the active pane for keyboard input.
	/// </summary>
	void SetNextPaneActive();

	/// <summary>
	/// Sets the previous pane (waveform, video, current page) as the active pane for keyboard input.
	/// </summary>
	void SetPreviousPaneActive();

	/// <summary>
	/// Gets the scale-translate transformation from project space to screen space.
	/// </summary>
	IScaleTranslateMatrix TransformToScreen { get; }

	/// <summary>
	/// Gets the available project resolution as an OblaRo semantic object.
	/// </summary>
	Size AvailableResolution { get; }

	/// <summary>
	/// Gets or sets the available view control size.
	/// </summary>
	Size AvailableSize { get; set; }

	/// <summary>
	/// Gets the content to display within the current context, which includes the active canvas
	/// and any falling-back content when the active canvas has no content.
	/// </summary>
	IObservableList<ICanvasDrawing> ContextualContent { get; }

	/// <summary>
	/// Gets a collection of items that have been selected from the canvas.
	/// </summary>
	ObservableList<CanvasDrawing> SelectedContent { get; }

	/// <summary>
	/// Gets a collection of items that are currently mouse-hovered.
	/// </summary>
	ObservableList<CanvasDrawing> HoveredContent { get; }

	/// <summary>
	/// Gets a collection of media problems.
	/// </summary>
	ObservableList<MediaProblemViewModel> MediaProblems { get; }

	/// <summary>
	/// Gets a value indicating whether an active timeline exists.
	/// </summary>
	bool HasActiveTimeline { get; }

	/// <summary>
	/// Gets the content used for this canvas.
	/// </summary>
	ICanvasList Content { get; }

	/// <summary>
	/// Gets this canvas.
	/// </summary>
	OblaRo.Drawing.ICanvas ActiveCanvas { get; }

	/// <summary>
	/// Gets the graphics canvas.
	/// </summary>
	OblaRo.Graphics.ICanvas Canvas { get; }

	/// <summary>
	/// Gets a value indicating whether media has been loaded into this model.
	/// </summary>
	bool IsMediaLoaded { get; }

	/// <summary>
	/// Gets a value indicating whether media was initialized but failed loading.
	/// </summary>
	bool IsMediaFailed { get; }

	/// <summary>
	/// Gets or sets a value indicating whether this canvas can lock its content among its pane.
	/// The model must be loaded to lock the canvas. If the model is unloaded, the canvas will become
	/// unlocked.
	/// </summary>
	bool CanLockPaneContent { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this canvas is locked among its pane.
	/// </summary>
	bool IsPaneContentLocked { get; set; }

	/// <summary>
	/// Gets a value indicating whether there are pages available for rendering.
	/// </summary>
	bool HasPageContent { get; }

	/// <summary>
	/// Gets a value indicating whether there is video or audio media available for rendering.
	/// </summary>
	bool HasAudiovisualContent { get; }

	/// <summary>
	/// Gets a value indicating whether there is depositions media available for rendering.
	/// </summary>
	bool HasDepositionContent { get; }

	/// <summary>
	/// Gets a value indicating whether there is video or audio or depositions media available for rendering.
	/// </summary>
	bool HasAudiovisualOrDepositionContent { get; }

	/// <summary>
	/// Gets a value indicating whether page content is active, which enables user interaction and display.
	/// </summary>
	bool IsPageContentActive { get; }

	/// <summary>
	/// Gets a value indicating whether audiovisual content is active, which enables user interaction and display.
	/// </summary>
	bool IsAudiovisualContentActive { get; }

	/// <summary>
	/// Gets a value indicating whether deposition content is active, which enables user interaction and display.
	/// </summary>
	bool IsDepositionContentActive { get; }

	/// <summary>
	/// Gets a value indicating whether audiovisual or deposition content is active, which enables user interaction and display.
	/// </summary>
	bool IsAudiovisualOrDepositionContentActive { get; }

	/// <summary>
	/// Gets a value indicating whether this model can handle user interaction (e.g., direct to file).
	/// </summary>
	bool IsInteractionEnabled { get; }

	/// <summary>
	/// Gets a value indicating whether the video has been hidden, perhaps due to fullscreening or content locking.
	/// </summary>
	bool IsVideoHidden { get; }

	/// <summary>
	/// Gets the timeline view model associated with this view model.
	/// </summary>
	ITimelineViewModel TimelineModel { get; }

	/// <summary>
	/// Refreshes the model with regard to its content.
	/// </summary>
	void RefreshContentInfo();
}
