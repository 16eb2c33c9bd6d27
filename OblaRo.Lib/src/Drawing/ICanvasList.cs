using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing;

/// <summary>
/// The canvases of a presentation area, one of them active, and the media they show: shows media,
/// scripts, transcript text or a blank canvas, blanks and unblanks, and plays or pauses every
/// medium together.
/// </summary>
public interface ICanvasList : IObservableList<Canvas>
{
	event EventHandler? Blanked;

	event EventHandler? Unblanked;

	event EventHandler<ValueChangeEventArgs<MediaRecordSet>>? ActiveRecordChanged;

	event EventHandler<ValueChangeEventArgs<MediaStatus>> MediaStatusChanged;

	event EventHandler<CollectionChangeEventArgs<MediaRecordSet>> DescendantMediaRecordsChanged;

	event EventHandler<ItemsEventArgs<IMediaRecordWithFile>> DescendantMediaRecordsDeleted;

	event EventHandler<CollectionChangeEventArgs<CanvasDrawing>>? DescendantCollectionChanged;

	Canvas? ActiveCanvas { get; }

	MediaContainer? MediaContainer { get; }

	MediaPane? ActivePane { get; }

	/// <summary>
	/// The records of the medium shown in the active pane; Empty when none.
	/// </summary>
	MediaRecordSet ActiveRecordSet { get; }

	/// <summary>
	/// The record being shown while it is still loading.
	/// </summary>
	IMediaRecord? PendingMediaRecord { get; }

	ICanvasRenderer Renderer { get; }

	/// <summary>
	/// The timeline that plays every medium of the active canvas together.
	/// </summary>
	ITimeline Timeline { get; }

	MediaStatus MediaStatus { get; }

	IReadOnlyArray<CanvasDrawing> Descendants { get; }

	IReadOnlyArray<MediaDrawing> DescendantMediaDrawings { get; }

	IReadOnlyArray<MediaRecordSet> DescendantMediaRecords { get; }

	IReadOnlyArray<IMedia> DescendantMedia { get; }

	Task PauseAll();

	Task PlayAll();

	Task PlayAll(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null);

	Task<CanvasChange> Blank();

	Task<CanvasChange> Blank(CanvasDrawing? target);

	CanvasChange Unblank();

	CanvasChange Unblank(CanvasDrawing? target);

	bool IsBlanked();

	bool IsBlanked(CanvasDrawing? target);

	Task<CanvasChange> ShowBlankCanvas(bool useTransition);

	Task<CanvasChange> ShowBlankCanvas(Transition? transition = null);

	Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ISceneRecord> scenes, ScrollingTextSettings settings, Transition? transition = null);

	Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ITranscriptLineViewModel> lines, ScrollingTextSettings settings, Transition? transition = null);

	Task<CanvasChange> ShowScript(IScriptRecord script, int startIndex = 0, Transition? transition = null);

	Task<CanvasChange> ShowMediaSplitScreen(IReadOnlyArray<IMediaRecord> records, SplitScreenMode splitScreenMode, Transition? transition = null);

	Task<CanvasChange> ShowMedia(IMediaRecord? record, bool reuseActivePaneIfPossible = false, Transition? transition = null);

	Task<CanvasChange> ShowCanvas(Canvas canvas, Transition? transition = null);

	/// <summary>
	/// The context the canvases are drawn in.
	/// </summary>
	ICanvasContext CanvasContext { get; }
}
