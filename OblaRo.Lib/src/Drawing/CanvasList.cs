#nullable enable
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;

namespace OblaRo.Drawing;

#region CanvasList

/// <summary>
/// Provides the canvases and media drawings to present.
/// </summary>
public class CanvasList : DrawingChildListBase<Canvas>, ICanvasList
{
	#region Constructors

	/// <summary>
	/// Creates a new instance.
	/// </summary>
	/// <param name="canvasContext">The canvas context.</param>
	/// <param name="oblaRoContext">The application context.</param>
	public CanvasList(ICanvasContext canvasContext, IOblaRoContext oblaRoContext)
	{
		// Context must be assigned before the renderer is created and before the first canvas is
		// added, because both use it.
		OblaRoContext = oblaRoContext;
		CanvasContext = canvasContext;
		Renderer = CanvasContext.CreateRenderer(this);

		// The list is never empty; this canvas is what ActiveCanvas points at until something else
		// is shown.
		var initialCanvas = new Canvas(CanvasContext);
		Add(initialCanvas);
		// Adding the canvas goes through OnCollectionChangedOverride, which calls AddReference, so
		// the new canvas must already hold a reference here.
		Guard.IsTrue(initialCanvas.HasReference());
	}

	#endregion

	#region Operations

	/// <summary>
	/// Pauses the playback of audiovisual content across all canvases.
	/// </summary>
	public async Task PauseAll()
	{
		// Read once into a local so a canvas change during the awaits below cannot switch targets
		// halfway.
		var currentCanvasLocal = ActiveCanvas;
		if (currentCanvasLocal == null)
		{
			// With no active canvas, the list's own timeline is paused instead of any media.
			await Timeline.Pause();
			return;
		}

		// Every audiovisual descendant is paused at the same time, and the call returns only when
		// all of them have finished.
		await Task.WhenAll(currentCanvasLocal.Children.DescendantMedia
			.OfType<IAudiovisualMedia>()
			.ToReadOnly()
			.Select(async a =>
			{
				return await a.Pause();
			}).ToReadOnly());
	}

	/// <summary>
	/// Plays the playback of audiovisual content across all canvases.
	/// </summary>
	public async Task PlayAll()
	{
		var currentCanvasLocal = ActiveCanvas;
		if (currentCanvasLocal == null)
		{
			await Timeline.Play();
			return;
		}

		// A script canvas with a scene timeline is driven through that timeline, so its media is
		// not started one item at a time.
		if (currentCanvasLocal is ScriptCanvas sc && sc.SceneTimeline is not null)
		{
			// Play the scene we're on
			await sc.SceneTimeline.Play();
			return;
		}
		
		await Task.WhenAll(currentCanvasLocal.Children.DescendantMedia
			.OfType<IAudiovisualMedia>()
			.ToReadOnly()
			.Select(async a =>
			{
				return await a.Play();
			}).ToReadOnly());
	}

	/// <summary>
	/// Plays the playback of audiovisual content across all canvases.
	/// </summary>
	/// <param name="begin">The begin timecode.</param>
	/// <param name="end">The end timecode.</param>
	/// <param name="seekToOnPause">The timecode to seek to when paused.</param>
	/// <param name="seekToOnEnded">The timecode to seek to when ended.</param>
	/// <param name="setCueRangeOnPause">The cue range to set when paused.</param>
	public async Task PlayAll(
		TimeSpan begin,
		TimeSpan end,
		TimeSpan? seekToOnPause = null,
		TimeSpan? seekToOnEnded = null,
		TimeRange? setCueRangeOnPause = null)
	{
		var currentCanvasLocal = ActiveCanvas;
		if (currentCanvasLocal == null)
		{
			// With no active canvas, the range and seek options go to the list's own timeline.
			await Timeline.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause);
			return;
		}

		await Task.WhenAll(currentCanvasLocal.Children.DescendantMedia
			.OfType<IAudiovisualMedia>()
			.ToReadOnly()
			.Select(async a =>
			{
				// Each audiovisual descendant gets the same range and seek options and starts at
				// the same time.
				return await a.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause);
			}).ToReadOnly());
	}

	/// <summary>
	/// Blanks the active canvas.
	/// </summary>
	public async Task<CanvasChange> Blank()
	{
		var target = ActiveCanvas;
		// With no active canvas, nothing is blanked and None is returned.
		var change = target == null ?
			CanvasChange.None :
			await Blank(target);
		return change;
	}

	/// <summary>
	/// Blanks the specified canvas.
	/// </summary>
	/// <param name="target">The canvas to blank.</param>
	/// <returns>A <see cref="CanvasChange"/> indicating the change.</returns>
	public async Task<CanvasChange> Blank(CanvasDrawing? target)
	{
		var change = CanvasChange.None;
		// Only a canvas that is currently visible is hidden. The pausing below still runs for a
		// canvas that is already blanked.
		if (target?.IsVisible == true)
		{
			// Blanking drops any record still waiting to be shown.
			PendingMediaRecord = null;
			target.IsVisible = false;

			// Annotation overlays sit on the nearest MediaContainer ancestor, not inside the
			// target. Without this step they would stay on screen over the blanked canvas.
			var container = target.FindAncestors<MediaContainer>().FirstOrDefault();
			var canvas = target as Canvas;
			if (container != null)
			{
				// Overlays are matched by the Id of their owning annotation, and only annotations
				// inside the target count, so overlays that belong to other panes stay visible.
				var blankedOwnerIds = target.FindDescendants<AnnotatedAnnotation>().Select(a => a.Id).ToList();
				// ToList takes a snapshot of the matching overlays before their visibility is
				// changed.
				foreach (var overlay in container.Overlays.OfType<AnnotationDrawing>().Where(o => blankedOwnerIds.Contains(o.Owner.Id)).ToList())
				{
					overlay.IsVisible = false;
					// Each visibility change records the state before the change (visible: true),
					// so the returned change can restore it.
					change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(overlay, previousVisibility: true));
				}
			}

			if (canvas != null)
			{
				// Only a Canvas has a timeline to pause. Other CanvasDrawing targets are hidden
				// without one.
				await canvas.Timeline.Pause();
			}

			// The event is raised in the background and not awaited. Faults are only logged.
			this.Notifier.RaiseEvent(Blanked, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(target, previousVisibility: true));
		}

		// Media is paused for any non-null target, even one that was already hidden, so a second
		// Blank call still stops playback.
		if (target != null)
		{
			// Pause any reference media as well
			if (target.Media is IAudiovisualMedia av)
			{
				await av.Pause();
			}

			// Pause the playback of any descendant audiovisual media
			foreach (var annotation in target.Children.DescendantMediaDrawings)
			{
				if (annotation.Media is IAudiovisualMedia ava)
				{
					await ava.Pause();
				}
			}
		}

		return change;
	}

	/// <summary>
	/// Unblanks the active canvas.
	/// </summary>
	public CanvasChange Unblank()
	{
		var target = ActiveCanvas;
		// With no active canvas, there is nothing to unblank and None is returned.
		if (target == null)
		{
			return CanvasChange.None;
		}

		return Unblank(target);
	}

	/// <summary>
	/// Unblanks the specified canvas.
	/// </summary>
	/// <param name="target">The canvas to unblank.</param>
	public CanvasChange Unblank(CanvasDrawing? target)
	{
		var change = CanvasChange.None;
		// Only a hidden canvas is shown again. Unblanking a canvas that is already visible returns
		// None.
		if (target?.IsVisible == false)
		{
			target.IsVisible = true;

			// This restores the same overlays that Blank hid, matched the same way by owner Id.
			var container = target.FindAncestors<MediaContainer>().FirstOrDefault();
			if (container != null)
			{
				var unblankedOwnerIds = target.FindDescendants<AnnotatedAnnotation>().Select(a => a.Id).ToList();
				foreach (var overlay in container.Overlays.OfType<AnnotationDrawing>().Where(o => unblankedOwnerIds.Contains(o.Owner.Id)).ToList())
				{
					overlay.IsVisible = true;
					// The recorded prior state is visible: false, which mirrors Blank.
					change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(overlay, previousVisibility: false));
				}
			}

			// Unlike Blanked, this event's task is not passed to HandleFaulted.
			this.Notifier.RaiseEvent(Unblanked, sync: false);
			change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(target, previousVisibility: false));
		}

		return change;
	}

	/// <summary>
	/// Checks if the active is blanked.
	/// </summary>
	/// <returns>A value signifying whether the active canvas is blanked or not.</returns>
	public bool IsBlanked()
	{
		var target = ActiveCanvas;
		if (target == null)
		{
			return false;
		}

		return IsBlanked(target);
	}

	/// <summary>
	/// Checks if the specified canvas is blanked.
	/// </summary>
	/// <param name="target">The canvas to check.</param>
	/// <returns>A value signifying whether the target is blanked or not.</returns>
	public bool IsBlanked(CanvasDrawing? target)
	{
		// A null target counts as not blanked.
		return target?.IsVisible == false;
	}

	/// <summary>
	/// Shows a blank canvas.
	/// </summary>
	/// <param name="useTransition">A value signifying whether to use a transition or nor.</param>
	/// <returns>A <see cref="CanvasChange"/> representing the change.</returns>
	/// <remarks>
	/// This intentionally overloads <see cref="ShowBlankCanvas(Transition?)"/>
	/// since C# will ambiguously match named parameters to nullable parameters.
	/// </remarks>
	public async Task<CanvasChange> ShowBlankCanvas(bool useTransition)
	{
		if (!useTransition)
		{
			// The state before the change is taken from the active canvas, or from a throwaway
			// canvas when there is none, so CanvasChange.Create always gets a source.
			var activeCanvasLocal = ActiveCanvas ?? new Canvas(CanvasContext);
			var stateBefore = DrawingState.Create(activeCanvasLocal);

			var blankCanvas = new Canvas(CanvasContext);
			try
			{
				// This replaces every canvas at once, without a transition and without the
				// ShowContentOp token.
				SetItems(blankCanvas);
			}

			catch (AssertionFailureException) { } // Parallelized code can cause this method to be called twice

			// The change is returned even if SetItems threw the assertion above.
			return CanvasChange.Create(blankCanvas, activeCanvasLocal, stateBefore, this, null);
		}
		else
		{
			// The cast selects the Transition overload, which then uses DefaultTransition.
			return await ShowBlankCanvas((Transition?)null);
		}
	}

	/// <summary>
	/// Shows a blank canvas.
	/// </summary>
	/// <param name="transition">A value signifying whether to use a transition or nor.</param>
	/// <remarks>
	/// This intentionally overloads <see cref="ShowBlankCanvas(Boolean)"/>
	/// since C# will ambiguously match named parameters to nullable parameters.
	/// </remarks>
	public Task<CanvasChange> ShowBlankCanvas(Transition? transition = null)
	{
		var selectedCanvas = new Canvas(CanvasContext);
		return ShowCanvas(selectedCanvas, transition);
	}

	/// <summary>
	/// Shows transcript text.
	/// </summary>
	/// <param name="scenes">The scenes to show.</param>
	/// <param name="settings">The settings specifying how to display the text.</param>
	/// <param name="transition">The transition to use to show the content.</param>
	/// <returns>A <see cref="CanvasChange"/> either representing the change.</returns>
	public async Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ISceneRecord> scenes, ScrollingTextSettings settings, Transition? transition = null)
	{
		// An empty scene list shows nothing and leaves the current canvas as it is.
		if (scenes.Count == 0)
		{
			return CanvasChange.None;
		}

		var ranges = new List<ScrollingTextRange>();

		Designation? designation = null;
		foreach (var scene in scenes)
		{
			// Scenes whose attachment is not a Designation add no text range.
			if (scene.Attachment is Designation d)
			{
				// Only the first designation found is kept; it supplies the record set for the
				// whole text drawing.
				if (designation == null)
				{
					designation = d;
				}

				var lines = d.GetDesignationLines();
				ranges.Add(new ScrollingTextRange(lines, scene));
			}
		}

		// This case happens if we were asked to show the transcript text but there are no transcript lines
		// It could be because the scenes belong to no transcript, or because transcripts have not been loaded yet
		if (designation == null)
		{
			return CanvasChange.None;
		}

		var firstScene = scenes[0];
		// The record set always uses the first scene in the list, even when the first designation
		// came from a later scene.
		var recordSet = new MediaRecordSet(designation, firstScene, designation.MediaSourceRecord, firstScene);

		var canvas = new Canvas(CanvasContext);
		var text = CreateScrollingText(ranges.AsReadOnlyArray(), settings, recordSet);
		canvas.ActivePane.Children.SetItems(text);

		return await ShowCanvas(canvas, transition);
	}

	/// <summary>
	/// Shows transcript text.
	/// </summary>
	/// <param name="lines">The lines to show.</param>
	/// <param name="settings">The settings specifying how to display the text.</param>
	/// <param name="transition">The transition to use to show the content.</param>
	/// <returns>A <see cref="CanvasChange"/> either representing the change.</returns>
	public async Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ITranscriptLineViewModel> lines, ScrollingTextSettings settings, Transition? transition = null)
	{
		if (lines.Count == 0)
		{
			return CanvasChange.None;
		}

		// Lines shown directly carry no scene, so no record set is passed and a plain
		// ScrollingTextDrawing is created.
		var textRange = new ScrollingTextRange(lines.ToItems<TranscriptLine>().AsReadOnlyArray(), null);

		var canvas = new Canvas(CanvasContext);
		var text = CreateScrollingText(textRange.AsReadOnlyArrayOf<ScrollingTextRange>(), settings, null);
		canvas.ActivePane.Children.SetItems(text);

		return await ShowCanvas(canvas, transition);
	}

	/// <summary>
	/// Shows document media.
	/// </summary>
	/// <param name="script">The script to show.</param>
	/// <param name="startIndex">The index of the audio media to show when the script has one or more scenes.</param>
	/// <param name="transition">The transition to use to show the content.</param>
	/// <returns>A <see cref="CanvasChange"/> representing the change if applicable.</returns>
	public async Task<CanvasChange> ShowScript(IScriptRecord script, int startIndex = 0, Transition? transition = null)
	{
		try
		{
			// A null or empty script is shown as a blank canvas, through the given transition.
			if (script == null || script.ChildCount == 0)
			{
				return await ShowBlankCanvas(transition);
			}

			// Creating the token with interrupt set to true cancels any show already in progress.
			// A cancelled show surfaces as OperationCanceledException and returns None.
			using (var showToken = CanvasContext.ShowContentOp.CreateToken(cancelPrior: true))
			{
				// The script is marked as pending until the show finishes. The finally block
				// clears it.
				PendingMediaRecord = script;

				var change = await showToken.Run(async s =>
				{
					// When the case cannot be held, None is returned and no content changes.
					if (!CanvasContext.Case.TryHold(out var caseContext))
					{
						return CanvasChange.None;
					}

					using (caseContext)
					{
						using (var roRepo = await caseContext.Repository.OpenRead())
						{
							var children = await script.GetChildren(roRepo);
							// startIndex must be a valid child index. A scene whose attachment is
							// not an ISceneRecord throws here.
							var scene = (ISceneRecord)children[startIndex];
							// A designation whose parent media file cannot be found falls back to
							// showing its auto-advance group as transcript text.
							if (scene.Attachment is Designation d &&
								d.Parent?.TryFindExistingMediaPath(out var _) == false)
							{
								// Show the run as transcript text since we don't have the media to show instead
								var sceneRecords = await scene.GetAutoAdvanceGroup(roRepo);
								var settings = OblaRoContext.AppSettings.Presentation.TranscriptTextSettings;
								var change = await ShowTranscriptText(sceneRecords, settings);
								return change;
							}
						}
					}

					// Automatic starts happen only when this list is the content of a presentation
					// context.
					bool isPresenting = (CanvasContext as IPresentationContext)?.PresentationContent == this;
					var activeScriptCanvas = ActiveCanvas as ScriptCanvas;
					// If the same script is already showing, the existing canvas moves to the
					// scene. No transition is used and no new canvas is built.
					if (activeScriptCanvas?.Script.IsEquivalent(script) == true)
					{
						// The script is already showing, so only move to the scene
						activeScriptCanvas.AutoStartWaitTimers = isPresenting;
						activeScriptCanvas.AutoStartAudiovisuals = isPresenting && OblaRoContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting;
						activeScriptCanvas.AutoStartDesignations = isPresenting && OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting;
						return await activeScriptCanvas.ShowScene(startIndex, false);
					}

					var scriptCanvas = new ScriptCanvas(script, CanvasContext, OblaRoContext.AppSettings.Designations)
					{
						AutoStartWaitTimers = isPresenting,
						AutoStartAudiovisuals = isPresenting && OblaRoContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting,
						AutoStartDesignations = isPresenting && OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting,
					};

					// The reference is held while the scene loads and the transition runs, so the
					// new canvas stays alive until the collection adds its own reference.
					using (scriptCanvas.HoldReference())
					{
						await scriptCanvas.ShowScene(startIndex, false);
						return await ShowContentInternal(ActiveCanvas, scriptCanvas, this, transition, s.CancellationToken);
					}
				});

				return change;
			}
		}
		catch (OperationCanceledException)
		{
			return CanvasChange.None;
		}
		finally
		{
			// The pending record is cleared only if it is still this script. A newer show that
			// replaced it keeps its own.
			if (PendingMediaRecord == script)
			{
				PendingMediaRecord = null;
			}
		}
	}

	/// <summary>
	/// Shows document media.
	/// </summary>
	/// <param name="records">The media records to show.</param>
	/// <param name="splitScreenMode">How panes should be laid out relative to each other.</param>
	/// <param name="transition">The transition to use to show the content.</param>
	/// <returns>A <see cref="CanvasChange"/> representing the change if applicable.</returns>
	public async Task<CanvasChange> ShowMediaSplitScreen(
		IReadOnlyArray<IMediaRecord> records,
		SplitScreenMode splitScreenMode,
		Transition? transition = null)
	{
		// Zero records shows a blank canvas. A single record that is not split is handed to
		// ShowMedia.
		if (records.Count == 0)
		{
			return await ShowBlankCanvas(transition);
		}
		else if (records.Count == 1 && splitScreenMode == SplitScreenMode.NotSplit)
		{
			return await ShowMedia(records[0], transition: transition);
		}

		if (!CanvasContext.Case.TryHold(out var caseContext))
		{
			return CanvasChange.None;
		}

		using (caseContext)
		{
			// Validate that annotations aren't getting split, which is invalid
			Guard.DoesNotContainNull(records);
			// Annotations with shared treatments or clips cannot be split across panes. The Guard
			// fails when such a record is shown in any split mode.
			bool isInvalidSplit = records
				.Select(r => (Record.GetAttachmentOrSelf(r, recursive: true) as IAnnotationRecord)?.Attributes)
				.WhereNotNull()
				.Any(a => a.SharedTreatments?.Length > 0 || a.SharedClips?.Length > 0);

			bool isSplitting = splitScreenMode != SplitScreenMode.NotSplit;
			Guard.IsFalse(isInvalidSplit && isSplitting);

			var scriptCanvas = ActiveCanvas as ScriptCanvas;
			var activeScene = scriptCanvas?.CurrentScene;

			// Link the panes to the active scene only when all records are documents, pages or treatments
			var isAlwaysRelative = (CanvasContext as IPresentationContext)?.PresentationContent == this ||
				ActiveCanvas?.ActivePane?.ActiveMedia is ImageDrawing;
			bool isLinking = activeScene != null &&
				isAlwaysRelative &&
				records.All(r => r is Document || r is Page || r is Treatment);

			try
			{
				using (var showToken = CanvasContext.ShowContentOp.CreateToken(cancelPrior: true))
				{
					// A split screen has no single pending record.
					PendingMediaRecord = null;

					var change = await showToken.Run(async t =>
					{
						var mediaDrawings = await CanvasContext.MediaProvider.GetMediaDrawings(records, false, CanvasContext, t.CancellationToken);
						try
						{
							var gap = CanvasContext.Settings.SplitScreenGap;
							var panes = MediaPane.Create(mediaDrawings.ReadOnly, splitScreenMode, gap);

							// Linked media is loaded here because ShowLinkedMedia does not go
							// through ShowContentInternal, which would otherwise load it.
							if (isLinking)
							{
								foreach (var d in mediaDrawings)
								{
									await d.LoadSource(CanvasContext, t.CancellationToken);
								}

								var change = await scriptCanvas!.ShowLinkedMedia(panes, reuseActivePanesIfPossible: true);

								// Raise the appropriate event, since we don't go through drawings like other media types
								var sets = new List<MediaRecordSet>(records.Count);
								using (var roRepo = await caseContext.Repository.OpenRead())
								{
									foreach (var record in records)
									{
										// One record can give several record sets. All of them are
										// reported in one MediaShown event.
										sets.AddRange(await MediaRecordSet.Create(record, roRepo));
									}
								}

								var args = ItemsEventArgs.Create(sets.AsReadOnlyArray());
								this.Notifier.RaiseEvent(MediaShown, args, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
								return change;
							}
							else
							{
								var selectedCanvas = Canvas.Create(panes, CanvasContext);
								var change = await ShowContentInternal(ActiveCanvas, selectedCanvas, this, transition, t.CancellationToken);
								return change;
							}
						}
						finally
						{
							// Clearing the holding list releases its references once the panes
							// have been built and shown.
							mediaDrawings?.Clear();
						}
					});

					return change;
				}
			}
			catch (OperationCanceledException)
			{
				return CanvasChange.None;
			}
		}
	}

	/// <summary>
	/// Shows a media record.
	/// </summary>
	/// <param name="record">The media record to show.</param>
	/// <param name="reuseActivePaneIfPossible">A value that indicates whether to use an existing media pane if possible.</param>
	/// <param name="transition">The transition to use to show the content.</param>
	/// <returns>A <see cref="CanvasChange"/> representing the change if applicable.</returns>
	public async Task<CanvasChange> ShowMedia(
		IMediaRecord? record,
		bool reuseActivePaneIfPossible = false,
		Transition? transition = null)
	{
		// A null record fails this Guard before anything is shown.
		Guard.IsNotNull(record);

		if (!CanvasContext.Case.TryHold(out var caseContext))
		{
			return CanvasChange.None;
		}

		using (caseContext)
		{
			// Handle script presenting
			{
				// A script, or a scene inside a script, is always shown through ShowScript,
				// starting at the scene's index or at 0.
				var recordAsScript = record as IScriptRecord ?? (record as ISceneRecord)?.Parent;
				if (recordAsScript is IScriptRecord script)
				{
					int recordIndex = 0;
					if (record is ISceneRecord scene)
					{
						recordIndex = await caseContext.Repository.Read(r => scene.GetChildIndex(r));
					}

					return await ShowScript(script, recordIndex, transition);
				}
			}

			var activeCanvas = ActiveCanvas;
			var activePane = activeCanvas?.ActivePane;
			var scriptCanvas = activeCanvas as ScriptCanvas;
			var activeScene = scriptCanvas?.CurrentScene;

			// We need to skip the same-media check if we're script presenting a scene with audio,
			// so that the scene timeline doesn't get confused about which record is setting its log time!
			// Disabled the same-media check in this situation
			if (activeScene == null && activePane != null)
			{
				// Skip current media changes
				var paneChildren = activePane?.Children.DescendantMediaDrawings ?? ReadOnlyArray<MediaDrawing>.Empty;
				var paneRecord = paneChildren.FirstOrDefault()?.RecordSet;

				bool isAnnotationRecord = record is IAnnotationRecord;
				bool isTreatedRecord = paneChildren.Count == 1 && paneChildren[0].IsTreated;
				if (paneRecord?.MediaRecord?.IsEquivalent(record) == true && !isAnnotationRecord && !isTreatedRecord)
				{
					return CanvasChange.None;
				}
			}

			try
			{
				using (var showToken = CanvasContext.ShowContentOp.CreateToken(cancelPrior: true))
				{
					// The record is pending while the show runs. The finally block clears it only
					// if it has not been replaced.
					PendingMediaRecord = record;

					var change = await showToken.Run(async t =>
					{
						ReferenceHoldingList<MediaDrawing>? mediaDrawings = null;

						// Read the active state again
						activeCanvas = ActiveCanvas;
						activePane = activeCanvas?.ActivePane;
						scriptCanvas = activeCanvas as ScriptCanvas;
						activeScene = scriptCanvas?.CurrentScene;

						try
						{
							// Cancellation is checked before loading starts.
							t.ThrowIfCancellationRequested();

							// Load the media drawings and check that the file exists
							try
							{
								mediaDrawings = await CanvasContext.MediaProvider.GetMediaDrawings(record.AsReadOnlyArrayOf<IMediaRecord>(), false, CanvasContext, t.CancellationToken);
								// Designations are not checked for a file.
								if (Record.GetAttachmentOrSelf(record, recursive: false) is IRecordWithFile fileRecord
									&& fileRecord is not Designation)
								{
									var filePath = fileRecord.GetAbsoluteFilePath();
									if (!CanvasContext.FileManager.IsFile(filePath))
									{
										// This exception is caught below and only logged, so a
										// missing file still shows the panes that were built
										// (possibly none).
										throw new FileNotFoundException("The media file could not be found.", filePath);
									}
								}
							}
							catch (OperationCanceledException)
							{
								return CanvasChange.None;
							}
							catch (Exception e)
							{
								Log.Warning(e.Message, LogAspect.Media_Lifecycle, e.ToString());
							}

							// We don't want this list to be null, so we're making a new instance here
							mediaDrawings ??= new ReferenceHoldingList<MediaDrawing>();

							bool isPresenting = (CanvasContext as IPresentationContext)?.PresentationContent == this;
							bool isActiveSceneAudio = activeScene is DesignationAnimation;
							bool hasActiveScene = activeScene != null && !isActiveSceneAudio;

							bool isTargetingSplitScreen = activeCanvas?.MediaContainer?.SplitScreenMode is { } splitMode && splitMode != SplitScreenMode.NotSplit;
							bool skipPaneReuse = !isPresenting && isActiveSceneAudio;

							// We are not allowed to create new panes from a single media record when showing a split screen
							bool skipMediaPane = isTargetingSplitScreen && hasActiveScene;

							// Clearing all four locals forces a new canvas below.
							if (activeCanvas?.IsVisible != true || skipMediaPane || skipPaneReuse)
							{
								// Nobody showing content anywhere, don't let recycling take place
								// Or we're script presenting and we can't use existing
								activeCanvas = null;
								activePane = null;
								activeScene = null;
								scriptCanvas = null;
							}

							var newPanes = MediaPane.Create(mediaDrawings.ReadOnly, SplitScreenMode.NotSplit, 0);
							if (scriptCanvas != null)
							{
								// When the script canvas cannot take the new panes as linked
								// media, the code falls through to a new canvas.
								if (scriptCanvas.CanShowLinkedMedia(newPanes, reuseActivePaneIfPossible))
								{
									var change = await scriptCanvas.ShowLinkedMedia(newPanes, reuseActivePanesIfPossible: true);

									// Raise the appropriate event, since we don't go through drawings like other media types
									var sets = await caseContext.Repository.Read(r => MediaRecordSet.Create(record, r));
									var args = ItemsEventArgs.Create(sets);
									this.Notifier.RaiseEvent(MediaShown, args, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

									return change;
								}
								else
								{
									activeCanvas = null;
									activePane = null;
									activeScene = null;
									scriptCanvas = null;
								}
							}

							// Only reuse an active pane if it makes sense...
							if (reuseActivePaneIfPossible &&
								!MediaContainer.Panes.CanKeepExistingPanes(newPanes))
							{
								reuseActivePaneIfPossible = false;
							}

							if (!reuseActivePaneIfPossible)
							{
								activeCanvas = null;
								activePane = null;
							}

							// In a horizontal split screen, copy the layout of the other pane to a media drawing that fits exactly
							if (activeCanvas?.MediaContainer?.SplitScreenMode == SplitScreenMode.SplitHorizontal &&
								mediaDrawings.Count == 1)
							{
								var theModel = mediaDrawings[0];
								var fitLayout = theModel.Layout as FitLayout;
								bool fitsExactly = fitLayout != null && fitLayout.FitRange.IsFullBounds;
								var capture = activeCanvas!.MediaContainer!.ActivePanes
									.Except(activePane.Yield())
									.FirstOrDefault();
								if (capture != null && fitsExactly)
								{
									// Copy the top side of the layout
									capture.CopyMediaLayoutTo(theModel, Side.Top);
								}
							}

							// To update the active pane, show the new pane in the active canvas instead of a new canvas
							if (activePane != null &&
								activeCanvas != null)
							{
								// Reusing the active pane allows exactly one new pane. A record
								// that produces several drawings goes to a new canvas.
								Guard.IsCountBetween(1, 1, newPanes);
								var change = await activeCanvas.MediaContainer!.Panes.ShowMediaPanes(newPanes, true);

								var sets = await caseContext.Repository.Read(r => MediaRecordSet.Create(record, r));
								var args = ItemsEventArgs.Create(sets);
								this.Notifier.RaiseEvent(MediaShown, args, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

								return change;
							}
							else
							{
								var selectedCanvas = Canvas.Create(newPanes, CanvasContext);
								// The transition starts from the current ActiveCanvas, not from
								// the local, which may have been cleared above.
								var change = await ShowContentInternal(ActiveCanvas, selectedCanvas, this, transition, t.CancellationToken);
								return change;
							}
						}
						finally
						{
							mediaDrawings?.Clear();
						}
					});

					return change;
				}
			}
			catch (OperationCanceledException)
			{
				return CanvasChange.None;
			}
			finally
			{
				if (PendingMediaRecord == record)
				{
					PendingMediaRecord = null;
				}
			}
		}
	}

	/// <summary>
	/// Shows an explicit canvas.
	/// </summary>
	/// <param name="canvas">The canvas to show.</param>
	/// <param name="transition">The transition to use to show the canvas.</param>
	/// <returns>A <see cref="CanvasChange"/> representing the change if applicable.</returns>
	public async Task<CanvasChange> ShowCanvas(
		Canvas canvas,
		Transition? transition = null)
	{
		try
		{
			using (var showToken = CanvasContext.ShowContentOp.CreateToken(cancelPrior: true))
			{
				PendingMediaRecord = null;

				// The transition runs under the token, so a newer show cancels it.
				var change = await showToken.Run(t =>
				{
					return ShowContentInternal(ActiveCanvas, canvas, this, transition, t.CancellationToken);
				});

				return change;
			}
		}
		catch (OperationCanceledException)
		{
			return CanvasChange.None;
		}
	}

	#endregion

	#region Framework Overrides

	/// <inheritdoc/>
	protected async Task<CanvasChange> ShowContentInternal<TChild>(
		TChild? from,
		TChild to,
		DrawingChildListBase<TChild> collection,
		Transition? transition,
		CancellationToken token = default)
		where TChild : CanvasDrawing
	{
		// Cancellation is checked before, and again after, the sources load, so an interrupted
		// show never starts its transition.
		token.ThrowIfCancellationRequested();

		// We can never add a null
		Guard.IsNotNull(to);

		// A null transition means DefaultTransition, read from the settings at call time.
		transition ??= DefaultTransition;
		// Sources are loaded before the transition, so the target is ready when it appears.
		await to.LoadSources(CanvasContext, token);
		token.ThrowIfCancellationRequested();

		var change = await collection.Transition(from, to, transition, token);

		// Get the record sets affected by this change, if any are IMediaRecordDrawings
		var recordSets = to.Descendants
			.OfType<IMediaRecordDrawing>()
			.Select(d => d.RecordSet)
			.ToReadOnly();

		// MediaShown is raised only when the new content contains record drawings.
		if (recordSets.Count > 0)
		{
			var args = ItemsEventArgs.Create(recordSets);
			this.Notifier.RaiseEvent(MediaShown, args, sync: false).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		return change;
	}

	/// <inheritdoc/>
	protected override sealed void RebuildDescendants(IReadOnlyArray<Canvas> children)
	{
		// Only the last canvas is kept as a descendant
		Canvas? canvas = ReadOnly.LastOrDefault();
		// OnBeginChangingOverride keeps the list from ever being empty, so a last canvas always
		// exists.
		Guard.IsNotNull(canvas);

		base.RebuildDescendants(canvas.AsReadOnlyArrayOfWhereNotNull<Canvas>());
		ActiveCanvas = canvas;
		RefreshActiveMedia();
	}

	/// <summary>
	/// Refreshes the active media drawings across all media canvases.
	/// </summary>
	protected void RefreshActiveMedia()
	{
		var newPane = ActiveCanvas?.ActivePane;
		// The old media is read from the stored ActivePane before it is replaced, so its handler
		// can be removed.
		var oldActiveMedia = ActivePane?.ActiveMedia;
		var newActiveMedia = newPane?.ActiveMedia;
		var newActiveRecordSet = newActiveMedia?.RecordSet ?? MediaRecordSet.Empty;

		ActivePane = newPane;
		ActiveRecordSet = newActiveRecordSet;
		// The cast to object compares references, so a handler is moved only when the drawing
		// instance changes.
		if ((object?)oldActiveMedia != newActiveMedia)
		{
			if (oldActiveMedia != null)
			{
				oldActiveMedia.RecordChanged -= HandleMediaRecordChanged;
			}

			if (newActiveMedia != null)
			{
				newActiveMedia.RecordChanged += HandleMediaRecordChanged;
			}
		}

		RefreshMediaStatus();
	}

	/// <inheritdoc/>
	protected override ITimelineSource? FindTimelineSource()
	{
		// Ask active pane for first
		var currentPane = ActivePane;
		if (currentPane != null)
		{
			currentPane.FindSourceTimeline(out var sourceTimeline);
			if (sourceTimeline != null)
			{
				return sourceTimeline;
			}
		}

		// If no media selected that understands timelines, fall back to the base implementation
		var isOwnSource = base.FindTimelineSource();
		if (isOwnSource != null)
		{
			return isOwnSource;
		}

		// Use the last script canvas whose scene timeline has a clock
		var oldestSceneWithClock = ReadOnly
			.OfType<ScriptCanvas>()
			.Select(c => c.CurrentScene?.SceneTimeline)
			.Where(s => s?.Source?.HasClock == true)
			.LastOrDefault();

		return oldestSceneWithClock?.ToSource();
	}

	/// <inheritdoc/>
	protected override void OnBeginChangingOverride(ICollectionBuilder<Canvas> items)
	{
		base.OnBeginChangingOverride(items);
		// An empty change is given a fresh canvas, so ActiveCanvas and RebuildDescendants always
		// have one to work with.
		if (items.Count == 0)
		{
			// We must have an initial canvas at all times
			var initialCanvas = new Canvas(CanvasContext);
			items.Add(initialCanvas);
		}
	}

	/// <inheritdoc/>
	protected override void OnCollectionChangedOverride(ICollectionChanges<Canvas> changes)
	{
		// Maintain reference counts
		foreach (var canvas in changes.Added)
		{
			canvas.AddReference();
		}

		foreach (var canvas in changes.Removed)
		{
			canvas.RemoveReference();
		}

		base.OnCollectionChangedOverride(changes);
	}

	#endregion

	#region Event Handlers

	private void HandleMediaRecordChanged(object? sender, EventArgs e)
	{
		RefreshActiveMedia();
	}

	private void HandleChildrenActivePaneChanged(object? sender, EventArgs e)
	{
		RefreshActiveMedia();
	}

	private void HandleMediaRecordChanged(object? sender, CollectionChangeEventArgs<MediaDrawing> e)
	{
		RefreshActiveMedia();
	}

	#endregion

	#region Methods

	private ScrollingTextDrawing CreateScrollingText(IReadOnlyArray<ScrollingTextRange> textRanges, ScrollingTextSettings settings, MediaRecordSet? recordSet = null)
	{
		ScrollingTextDrawing text;
		// A record set selects DesignationTextDrawing, which ties the text to its designation.
		// Otherwise a plain ScrollingTextDrawing is made.
		if (recordSet.HasValue)
		{
			text = new DesignationTextDrawing(recordSet.Value, CanvasContext)
			{
				CanUserPan = true,
				CanUserDrag = true,
			};
		}
		else
		{
			text = new ScrollingTextDrawing(CanvasContext)
			{
				CanUserPan = true,
				CanUserDrag = true,
			};
		}

		text.Ranges.AddRange(textRanges);

		// Settings are copied onto the drawing, keeping its preferences.
		settings.CopyTo(text.Settings, true);

		// The lines that fit on the canvas are counted from the height of "X" times the line
		// spacing. For example, with a canvas height of 1080 and a line height of 40 at spacing
		// 1.5, each line takes 60 and the count is floor(1080 / 60) = 18.
		float linePadding = CanvasContext.MediaProvider.GetTextMetrics("X", text.Settings.TextStyle.Format).NaturalLineHeight * settings.LineSpacing;
		float height = CanvasContext.Settings.CanvasHeight;
		text.Settings.LineCount = (int)Math.Floor(height / linePadding);
		return text;
	}

	#endregion

	#region Properties

	private IOblaRoContext OblaRoContext { get; }

	/// <summary>
	/// Gets the default transition.
	/// </summary>
	/// <value>The default <see cref="Transition"/>.</value>
	public Transition DefaultTransition => CanvasContext.Settings.Transition;

	/// <summary>
	/// Gets the active canvas.
	/// </summary>
	public Canvas? ActiveCanvas
	{
		get => _activeCanvas;
		private set
		{
			// SetProperty returns false when the value does not change. Nothing is resubscribed
			// and no event is raised then.
			if (!this.Notifier.SetProperty(ref _activeCanvas, value, out var oldValue, true)) return;
			if (oldValue != null)
			{
				// Pane changes are only followed on the current canvas, so the old canvas's
				// handler is removed before the new one is added.
				oldValue.ActivePaneChanged -= HandleChildrenActivePaneChanged;
			}

			if (value != null)
			{
				value.ActivePaneChanged += HandleChildrenActivePaneChanged;
			}

			RefreshActiveMedia();
			// The event is raised synchronously, after the active media is refreshed, so handlers
			// see a consistent ActivePane and record set.
			this.Notifier.RaiseEvent(ActiveCanvasChanged, ItemEventArgs.Create(value), sync: true);
			OnPropertyChanged(nameof(ActiveCanvas));
		}
	}

	/// <summary>
	/// Gets the media container.
	/// </summary>
	public MediaContainer? MediaContainer => ActiveCanvas?.MediaContainer;

	/// <summary>
	/// Gets or sets the ultimately-active media pane, i.e. the one where its media is playing.
	/// </summary>
	public MediaPane? ActivePane
	{
		get => _activePane;
		set
		{
			if (!this.Notifier.SetProperty(ref _activePane, value, out var oldValue, true)) return;
			if (oldValue != null)
			{
				// Only the current pane's media changes trigger a refresh.
				oldValue.ActiveMediaChanged -= HandleMediaRecordChanged;
			}

			if (value != null)
			{
				value.ActiveMediaChanged += HandleMediaRecordChanged;
			}

			RefreshActiveMedia();
			// ActivePaneChanged is not raised when the pane becomes null. The property change
			// notice still is.
			if (value != null)
			{
				this.Notifier.RaiseEvent(ActivePaneChanged, ItemEventArgs.Create(value), sync: true);
			}

			OnPropertyChanged(nameof(ActivePane));
		}
	}

	/// <inheritdoc />
	public MediaRecordSet ActiveRecordSet
	{
		get => _activeRecordSet;
		private set
		{
			if (!this.Notifier.SetProperty(ref _activeRecordSet, value, out var oldValue)) return;
			var args = new ValueChangeEventArgs<MediaRecordSet>(value, oldValue);
			// The record event is raised synchronously and gives both the old and the new set.
			this.Notifier.RaiseEvent(ActiveRecordChanged, args, sync: true);
			OnPropertyChanged(nameof(HasActiveRecordSet));
			OnPropertyChanged(nameof(ActiveRecordSet));
		}
	}

	/// <inheritdoc />
	public IMediaRecord? PendingMediaRecord { get; private set; }

	/// <inheritdoc />
	public bool HasActiveRecordSet => !ActiveRecordSet.IsEmpty;

	/// <summary>
	/// Gets the canvas context.
	/// </summary>
	public ICanvasContext CanvasContext { get; }

	/// <summary>
	/// Gets the renderer.
	/// </summary>
	public ICanvasRenderer Renderer { get; }

	#endregion

	#region Events

	/// <summary>
	/// Occurs when the canvas is blanked.
	/// </summary>
	public event EventHandler? Blanked;

	/// <summary>
	/// Occurs when the canvas is unblanked.
	/// </summary>
	public event EventHandler? Unblanked;

	/// <summary>
	/// Occurs when the active canvas has changed.
	/// </summary>
	public event EventHandler<ItemEventArgs<Canvas>>? ActiveCanvasChanged;

	/// <summary>
	/// Occurs when the active pane has changed.
	/// </summary>
	public event EventHandler<ItemEventArgs<MediaPane>>? ActivePaneChanged;

	/// <summary>
	/// Occurs when the active media record or scene has changed.
	/// </summary>
	public event EventHandler<ValueChangeEventArgs<MediaRecordSet>>? ActiveRecordChanged;

	/// <inheritdoc/>
	public event EventHandler<ItemsEventArgs<MediaRecordSet>>? MediaShown;

	#endregion

	#region Fields

	private Canvas? _activeCanvas;
	private MediaPane? _activePane;
	private MediaRecordSet _activeRecordSet;

	#endregion
}

#endregion
