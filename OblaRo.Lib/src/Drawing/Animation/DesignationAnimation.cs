/*
 * Builds and tears down the canvas elements for one designation: a video element, scrolling
 * transcript text elements and, when enabled, link elements. OnLoad takes the timeline of the
 * first audiovisual drawing among the record's media drawings, or builds a fallback timeline from
 * the record duration. It binds that timeline as the scene timeline source, then creates text,
 * video and link elements while one repository read context is open. Within each text and link
 * group only the first element gets AddReference. OnUnload removes all groups from their canvas
 * containers, releases those references and resets the timelines.
 */
using System.Diagnostics;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
namespace OblaRo.Drawing.Animation;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

public class DesignationAnimation : MediaAnimation, IDesignationAnimation
{
	protected OblaRo.Collections.IReadOnlyArray<ScriptElement>? TextEls { get; set; }
	protected OblaRo.Collections.IReadOnlyArray<LinkElement>? LinkEls { get; set; }
	protected ScriptElement? VideoEl { get; set; }
	public ITimeline? VideoTimeline { get; private set; }
	public OblaRo.Models.Designation Designation { get; }
	public TimeRange VideoRange { get; }

	protected OblaRo.Settings.DesignationSettings Settings => Canvas.DesignationSettings;

	public OblaRo.Models.ISceneRecord Record => SceneRecord;

	/// <summary>
	/// Forms the presentation range by shifting the record's own time range by presentationOffset.
	/// </summary>
	public DesignationAnimation(OblaRo.Models.ISceneRecord record, OblaRo.Models.Designation designation, TimeSpan presentationOffset, int index, ScriptCanvas container) : this(record, designation, record.TimeRange.Offset(presentationOffset), index, container) { }

	public DesignationAnimation(OblaRo.Models.ISceneRecord record, OblaRo.Models.Designation designation, TimeRange presentationRange, int index, ScriptCanvas container) : base(record, presentationRange, index, container)
	{
		Designation = designation;
		// VideoRange is in source-video time. Later conversions subtract its Begin and add
		// Range.Begin: a link at 95s with VideoRange.Begin 90s and Range.Begin 10s lands at 15s.
		VideoRange = Designation.TimeRange;
	}

	public override string ToString() => $"{{{SceneRecord?.Barcode} {this.ToDiagnostic(Canvas)}}}";

	protected override async Task OnLoad(OblaRo.Services.ICaseContext caseContext, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		Stopwatch timer = Stopwatch.StartNew();

		// All loading runs inside a notification suspension scope that ends when this block exits.
		using (BeginNotifySuspensionScope(false))
		{
			var drawings = await CanvasContext.MediaProvider.GetMediaDrawings(OblaRo.Collections.ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(Record), false, CanvasContext, token);

			var videoDrawing = drawings.ReadOnly.OfType<AudiovisualDrawing>().FirstOrDefault();
			ITimeline? timeline = videoDrawing?.Timeline;

			TimeRange videoRange = VideoRange;

			// A fallback is used when no audiovisual drawing exists or its media failed. It is a
			// timeline from zero to the record duration, or zero length without a record, and it
			// also becomes WaitTimeline.
			if (timeline is null || (videoDrawing?.HasFailedMedia ?? false))
			{
				videoRange = new TimeRange(TimeSpan.Zero, SceneRecord?.Duration ?? TimeSpan.Zero);
				timeline = new Timeline(true, videoRange);
				WaitTimeline = timeline;
			}

			// The scene timeline is set before the text elements are built, and they are given the
			// same timeline instance.
			await SetSceneTimelineSource(timeline, videoRange);
			VideoTimeline = timeline;

			// The repository context is disposed only after both text and link elements are
			// loaded.
			using (var repo = await caseContext.Repository.OpenRead())
			{
				await LoadTextElements(timeline, repo);
				await LoadVideoElement(videoDrawing);

				if (Settings.EnableDocumentLinks)
				{
					await LoadLinkElements(repo);
				}
			}

			// Only the list is cleared. The video drawing stays owned by the MediaElement built
			// from it.
			drawings.Clear();
		}

		timer.Stop();
	}

	private async Task LoadVideoElement(AudiovisualDrawing? video)
	{
		if (video is not null)
		{
			// Scrolling text is hidden when it is globally invisible or the designation explicitly
			// sets ScrollText to false. Missing attributes do not hide it.
			bool notVisibility = !Settings.ScrollingTextSettings.IsVisible || (Designation.Attributes?.ScrollText == false);
			bool isAudioOnly = Designation.Attributes?.HideVideo == true;

			video.IsVisible = true;
			CanvasDrawing videoContainer = video;

			// With a video stream, the drawing is wrapped in a masked, scaled container 792 high
			// and 792 × aspect wide. For example, a 16/9 ratio gives a width of 1408.
			if (video.Media!.Info.VideoStream is OblaRo.Media.IVideoStreamInfo videoStream)
			{
				const float letterBoxHeight = 792.0f;
				float width = letterBoxHeight * videoStream.Aspect.Ratio;
				var rect = new OblaRo.Spatial.Rectangle(x: 0, y: 0, width: width, height: letterBoxHeight);

				videoContainer = new DrawingContainer(CanvasContext)
				{
					AutoGenerateMask = true,
					Shape = rect,
					Layout = new FitLayout()
					{
						Fit = Fit.Scaled,
						HorizontalAlign = HorizontalAlign.Fit,
						VerticalAlign = VerticalAlign.Fit
					}
				};

				videoContainer.Children.Add(video);
			}

			// The video element always starts at the presentation range's beginning.
			var element = new MediaElement(Range.Begin, videoContainer, notVisibility, isAudioOnly, CanvasContext);
			await element.AddReference();
			VideoEl = element;

			await Canvas.Elements.Add(Canvas.VideoElementContainer, element);
		}
	}

	private async Task LoadLinkElements(IRepositoryReadContext repo)
	{
		// Without children, LinkEls is left as it was.
		if (Designation.HasChildren is false) return;

		var childLinks = await Designation.GetChildren(repo, true);
		// Keeps only links that start inside the designation's time range, ordered by start time.
		var links = childLinks
			.Where(l => Designation.TimeRange.Contains(l.StartTime))
			.OrderBy(c => c.StartTime)
			.ToReadOnly();

		var linkEls = new List<LinkElement>();

		for (int index = 0; index < links.Count; index++)
		{
			var link = links[index];
			var designationCoordinateTime = link.StartTime - VideoRange.Begin + Range.Begin;

			if (link.IsDeleted is false)
			{
				var element = new LinkElement(designationCoordinateTime, link, CanvasContext);

				// Only the first non-deleted link gets a reference, which matches the single
				// RemoveReference in OnUnload.
				if (linkEls.Count == 0)
				{
					await element.AddReference();
				}

				linkEls.Add(element);
				await Canvas.Elements.Add(Canvas.MediaElementContainer, element);
			}
		}

		LinkEls = linkEls.AsReadOnlyArray();
	}

	private async Task LoadTextElements(ITimeline timeline, IRepositoryReadContext repo)
	{
		// Text is built only when the designation's grandparent is transcript-synced. Otherwise
		// TextEls is unchanged.
		if (Designation?.Parent?.Parent?.IsTranscriptSynced() == true)
		{
			Log.DebugOut($"Text timeline for {SceneRecord?.GetLabel()}: {timeline}");

			int maxLines = Settings.ScrollingTextSettings.LineCount;
			var lines = Designation.GetDesignationLines(false);
			// Margin is half the configured line count, rounded up: 5 lines gives 3.
			int margin = Settings.ScrollingTextSettings.ShowAdjacentDesignationText
			? (int)Math.Ceiling(Settings.ScrollingTextSettings.LineCount / 2f)
			: 0;
			int linesPerText = 25;
			// Lines are split into chunks of 25 plus the margin. For example, 60 lines with margin
			// 3 gives ceil(63/25) = 3 chunks.
			int textCount = (int)Math.Ceiling((float)((lines.Count + margin) / (float)linesPerText));
			var elements = new List<ScriptElement>();

			for (int i = 0; i < textCount; i++)
			{
				// Each chunk spans start..end and is then widened by maxLines on both sides. For
				// i=1, margin 3, maxLines 5 and 60 lines: start 22, end 47, subset 17..52, so 36
				// lines.
				int start = Math.Max(0, (i * linesPerText) - margin);
				int end = Math.Min(lines.Count - 1, start + linesPerText);
				int textMaxStart = Math.Max(0, start - maxLines);
				int textMaxEnd = Math.Min(lines.Count - 1, end + maxLines);
				int count = textMaxEnd - textMaxStart + 1;
				var subset = lines.Skip(textMaxStart).Take(count).ToReadOnly();
				// Lines are merged from the previous designation only into the first chunk, and
				// only when it was auto-advanced to or is at index 0.
				int mergeFromPrevious = (!DidAutoAdvanceTo && Index != 0) || i > 0 ? 0 : margin;
				// Lines are merged from the next designation only into the last chunk, and only
				// when auto-advance is on.
				int mergeFromNext = IsAutoAdvance && i == textCount - 1 ? margin : 0;
				var drawing = await CreateText(subset, timeline, mergeFromPrevious, mergeFromNext, repo);
				// The first chunk starts at Range.Begin. Later chunks start at the presentation
				// time of the line at start, found at start − textMaxStart within the subset.
				var offset = (i != 0) ? subset[start - textMaxStart].VideoRange.Begin - VideoRange.Begin + Range.Begin : Range.Begin;

				var element = new ScriptElement(offset, drawing, CanvasContext);

				if (i == 0)
				{
					await element.AddReference();
				}

				elements.Add(element);
				await Canvas.Elements.Add(Canvas.TextElementContainer, element);
			}

			TextEls = elements.AsReadOnlyArray();
		}
	}

	private async Task<ScrollingTextDrawing?> CreateText(OblaRo.Collections.IReadOnlyArray<OblaRo.Models.TranscriptLine> lines, ITimeline timeline, int mergeFromPrevious, int mergeFromNext, IRepositoryReadContext repo)
	{
		// An empty subset yields no drawing.
		if (lines.Count == 0) return null;

		var highlighters = CanvasContext.MediaContext.TranscriptToolkit.Highlighters;
		var textDrawing = new ScrollingTextDrawing(CanvasContext) { Timeline = timeline };
		Settings.ScrollingTextSettings.CopyTo(textDrawing.Settings, true);

		int highlighterId = Designation.Limit?.HighlighterId ?? -1;
		var highlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);
		var range = new TimeRange(lines.First().VideoRange.Begin, lines.Last().VideoRange.End);
		// The designation's own lines cover the first line's begin to the last line's end, with
		// zero offset.
		var range2 = new ScrollingTextRange(lines, range, TimeSpan.Zero, highlighter, true);
		var ranges = new List<ScrollingTextRange> { range2 };

		// Walks backwards through script children until mergeFromPrevious lines are collected.
		// Non-designation children are skipped, and the walk stops at a designation that has no
		// lines.
		if (mergeFromPrevious > 0)
		{
			int index = Index - 1;

			while (index >= 0 && mergeFromPrevious > 0)
			{
				var previous = Index == 0 ? null : await Canvas.Script.GetChildAt(index, repo);
				var record = (previous as IRecordWithAttachment)?.Attachment;

				if (record is OblaRo.Models.Designation designation)
				{
					if (designation.GetDesignationLines(false).Count() == 0) break;

					var previousLines = designation.GetDesignationLines(false);
					// Skipping Count − n leaves the last n lines, or all lines when there are
					// fewer than n.
					previousLines = previousLines.Skip(previousLines.Count - mergeFromPrevious).Take(mergeFromPrevious).ToReadOnly();

					if (previousLines.Count > 0)
					{
						mergeFromPrevious -= previousLines.Count;
						var offset = -TimeSpan.FromDays(1);
						var highlighter2 = highlighters.FirstOrDefault(h => h.Id == designation.Limit?.HighlighterId);
						var range3 = new ScrollingTextRange(previousLines, TimeRange.Empty, offset, highlighter2);
						// Earlier designations' lines go in front, with an empty range and a
						// negative one-day offset.
						ranges.Insert(0, range3);
					}
				}

				index--;
			}
		}

		if (mergeFromNext > 0)
		{
			int index = Index + 1;

			// Walks forward the same way, taking the leading lines of each following designation.
			while (index < Canvas.Script.ChildCount && mergeFromNext > 0)
			{
				var next = Index == Canvas.Script.ChildCount - 1 ? null : await Canvas.Script.GetChildAt(index, repo);
				var record = (next as IRecordWithAttachment)?.Attachment;

				if (record is OblaRo.Models.Designation designation)
				{
					if (designation.GetDesignationLines(false).Count() == 0) break;

					var nextLines = designation.GetDesignationLines(false).Take(mergeFromNext).ToReadOnly();

					if (nextLines.Count > 0)
					{
						mergeFromNext -= nextLines.Count;
						var offset = TimeSpan.FromDays(1);
						var highlighter2 = highlighters.FirstOrDefault(h => h.Id == designation.Limit?.HighlighterId);
						var range3 = new ScrollingTextRange(nextLines, new TimeRange(TimeSpan.FromDays(2), TimeSpan.FromDays(3)), offset, highlighter2);
						// Later designations' lines are appended after the own range, with a
						// one-day offset and a range of days two to three.
						ranges.Add(range3);
					}
				}

				index++;
			}
		}

		textDrawing.Ranges.AddRange(ranges.AsReadOnlyArray());

		return textDrawing;
	}

	protected override async Task OnUnload()
	{
		// Elements leave their containers first. References are released after removal, with the
		// video reference released last.
		if (VideoEl is not null)
		{
			await Canvas.Elements.Remove(Canvas.VideoElementContainer, VideoEl, false);
		}

		if (TextEls?.Count > 0)
		{
			await Canvas.Elements.Remove(Canvas.TextElementContainer, TextEls, true);
			var first = TextEls.FirstOrDefault();
			if (first is not null)
			{
				await first.RemoveReference();
			}
			TextEls = OblaRo.Collections.ReadOnlyArray<LinkElement>.Empty;
		}

		if (LinkEls?.Count > 0)
		{
			await Canvas.Elements.Remove(Canvas.MediaElementContainer, LinkEls, true);

			var first = LinkEls.FirstOrDefault();
			if (first is not null)
			{
				await first.RemoveReference();
			}

			LinkEls = OblaRo.Collections.ReadOnlyArray<LinkElement>.Empty;
		}

		if (VideoEl is not null)
		{
			await VideoEl.RemoveReference();
			VideoEl = null;
		}

		// Timelines are replaced with fresh empty Timeline instances rather than set to null.
		Timeline = new Timeline();
		VideoTimeline = null;
		SceneTimeline.Source = new Timeline();
	}
}
