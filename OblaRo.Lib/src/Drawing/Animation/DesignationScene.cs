/*
 * Loads and unloads the canvas elements for a scene backed by a Designation. OnLoad fetches the
 * record's media drawings and uses the first audio-visual drawing to drive the scene timeline. It
 * then adds scrolling-text, video and link elements to their canvas containers in that order. The
 * loaders keep their elements in TextEls, VideoEl and LinkEls, which OnUnload removes and releases
 * before clearing the timelines. Video times are mapped onto the scene by subtracting
 * VideoRange.Begin and adding Range.Begin.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing.Animation
{
    using static Debug;

    public class DesignationScene : MediaScene
    {
        #region Constructors

        /// <summary>
        /// The presentation range is the record's own time range shifted by presentationOffset.
        /// </summary>
        public DesignationScene(ISceneRecord record, Designation designation, TimeSpan presentationOffset, int index, ScriptCanvas container) :
            this(record, designation, record.TimeRange.Offset(presentationOffset), index, container)
        {
        }

        public DesignationScene(ISceneRecord record, Designation designation, TimeRange presentationRange, int index, ScriptCanvas container) :
            base(record, presentationRange, index, container)
        {
            Designation = designation;
            // VideoRange is the limit's span in the source video and is the origin subtracted when
            // mapping video times onto Range.
            VideoRange = Designation.Limit.TimeRange;
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return "{" + SceneRecord.Barcode + " " + this.ToDiagnostic(Canvas) + "}";
        }

        #endregion

        #region Methods

        protected override async Task OnLoad(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();

            var timer = Stopwatch.StartNew();

            // The scope wraps the whole load, so it covers the timeline change and every element
            // addition.
            using (BeginNotifySuspensionScope(false))
            {
                var drawings = await CanvasContext.MediaProvider.GetMediaDrawings(ReadOnlyArray.AsReadOnlyArrayOf(Record, false), false, CanvasContext, token);

                var videoDrawing = drawings.ReadOnly.OfType<AudioVisualDrawing>().FirstOrDefault();
                var timeline = videoDrawing?.Timeline;
                if (timeline != null)
                {
                    var videoRange = VideoRange;
                    // If the media is not fully loaded or is null, a new Timeline from zero to the
                    // record's duration replaces the drawing's timeline and the designation's
                    // video range.
                    if (videoDrawing.Media?.Status.IsAllLoaded() != true)
                    {
                        videoRange = new TimeRange(TimeSpan.Zero, SceneRecord.Duration);
                        timeline = new Timeline(true, videoRange);
                    }
                    await SetSceneTimelineSource(timeline, videoRange);
                    VideoTimeline = timeline;
                }
                else
                {
                    // Without a video drawing, the scene timeline loses its source and
                    // LoadTextElements receives a null timeline.
                    SceneTimeline.Source = null;
                }

                await LoadTextElements(timeline);

                // load MediaElement element
                await LoadVideoElement(videoDrawing);

                await LoadLinkElements();

                drawings.Clear(); // removed all references to the AVItems
            }

            timer.Stop();
        }

        protected override async Task OnUnload()
        {
            await Canvas.Elements.Remove(Canvas.VideoElementContainer, VideoEl, false);

            var textEls = TextEls;
            if (textEls != null && textEls.Count > 0)
            {
                // remove TextElement(s)
                await Canvas.Elements.Remove(Canvas.TextElementContainer, textEls, true);

                // Only the first text element took a reference in LoadTextElements, so only it is
                // released here.
                var textEl = textEls.FirstOrDefault();
                if (textEl != null)
                    await textEl.RemoveReference();

                // Resetting to Empty makes a repeated OnUnload skip this block.
                TextEls = ReadOnlyArray<LinkElement>.Empty;
            }

            var linkEls = LinkEls;
            if (linkEls != null && linkEls.Count > 0)
            {
                // remove LinkElement(s)
                await Canvas.Elements.Remove(Canvas.MediaElementContainer, linkEls, true);

                var linkEl = linkEls.FirstOrDefault();
                if (linkEl != null)
                    await linkEl.RemoveReference();

                LinkEls = ReadOnlyArray<LinkElement>.Empty;
            }

            // VideoEl holds the single reference LoadVideoElement added; it is released and the
            // property cleared.
            if (VideoEl != null)
            {
                await VideoEl.RemoveReference();
                VideoEl = null;
            }

            Timeline = null;
            VideoTimeline = null;
            SceneTimeline.Source = null;
        }

        async Task LoadVideoElement(AudioVisualDrawing video)
        {
            if (video != null)
            {
                video.IsVisible = true;

                // The text is hidden when scrolling text is hidden in settings or turned off for
                // this designation; the video is always shown.
                var el = new MediaElement(Range.Begin, video, Settings.ScrollingTextSettings.IsVisible != true || Designation.Options?.ScrollText == false, false, CanvasContext);
                await el.AddReference();
                VideoEl = el;
                await Canvas.Elements.Add(Canvas.VideoElementContainer, el);
            }
        }

        async Task LoadLinkElements()
        {
            if (!Designation.HasChildren)
                return;

            await Designation.LoadChildren(CanvasContext.Repository);

            // Only children whose StartTime lies inside the designation's TimeRange are kept,
            // ordered by StartTime.
            var links = Designation.Children.Where(l => Designation.TimeRange.Contains(l.StartTime))
                                            .OrderBy(c => c.StartTime).ToReadOnly();

            var linkEls = new System.Collections.Generic.List<LinkElement>();
            for (var i = 0; i < links.Count; i++)
            {
                var link = links[i];

                // Maps video time onto the presentation: with VideoRange.Begin 10:00, Range.Begin
                // 0:30 and a link at 10:05, the element starts at 0:35.
                var startTime = link.StartTime - VideoRange.Begin + Range.Begin;

                var el = new LinkElement(startTime, link, CanvasContext);
                // Only the first link element takes a reference, matching the single
                // RemoveReference in OnUnload.
                if (i == 0)
                    await el.AddReference();
                
                linkEls.Add(el);
                await Canvas.Elements.Add(Canvas.MediaElementContainer, el);
            }

            LinkEls = linkEls.AsReadOnlyArray();
        }

        async Task LoadTextElements(ITimeline timeline)
        {
            // A null anywhere in the parent chain, or an unsynchronised transcript, skips the text
            // entirely.
            if (Designation?.Parent?.Parent?.IsTranscriptSynched() != true)
                return;

            Log.DebugOut($"Text timeline for {SceneRecord.GetLabel()}: {timeline}");

            var lineCount = Settings.ScrollingTextSettings.LineCount;
            var designationLines = Designation.GetDesignationLines(CanvasContext.FileManager);

            // Half of LineCount rounded up, so 5 gives 3; it is 0 when adjacent designation text
            // is off.
            var adjacentLines = Settings.ScrollingTextSettings.ShowAdjacentDesignationText ? (int)Math.Ceiling((float)Settings.ScrollingTextSettings.LineCount / 2) : 0;
            
            var minLinesPerDrawing = adjacentLines;
            var maxLinesPerDrawing = 25;

            // The adjacent lines count as if they came first: with 3 of them and 60 designation
            // lines, ceil(63 / 25) gives 3 drawings.
            var drawingCount = (int)Math.Ceiling((float)(minLinesPerDrawing + designationLines.Count) / maxLinesPerDrawing);

            var textEls = new System.Collections.Generic.List<ScriptElement>();
            for (var i = 0; i < drawingCount; i++)
            {
                var a = Math.Max(0, i * maxLinesPerDrawing - minLinesPerDrawing);
                var b = Math.Min(designationLines.Count - 1, a + maxLinesPerDrawing);
                var finalA = Math.Max(0, a - lineCount);
                var finalCount = Math.Min(designationLines.Count - 1, b + lineCount) - finalA + 1;

                var currentLines = designationLines.Skip(finalA).Take(finalCount).ToReadOnly();

                // Earlier scenes' lines join only the first drawing, and only when this scene was
                // auto-advanced into or is first. Later scenes' lines join only the last drawing,
                // and only when this scene auto-advances.
                var mergeFromPrevious = (DidAutoAdvanceTo || Index == 0) && i == 0 ? adjacentLines : 0;
                var mergeFromNext = IsAutoAdvance && i == drawingCount - 1 ? adjacentLines : 0;

                var textDrawing = await CreateText(currentLines, timeline, mergeFromPrevious, mergeFromNext);

                // The first drawing starts at the scene start, and later ones start where their
                // line a falls, mapped like link elements.
                var range = i != 0 ? Range.Begin - VideoRange.Begin + designationLines[a].VideoRange.Begin : Range.Begin;

                var el = new ScriptElement(range, textDrawing, CanvasContext);
                if (i == 0)
                    await el.AddReference();
                textEls.Add(el);
                await Canvas.Elements.Add(Canvas.TextElementContainer, el);
            }

            TextEls = textEls.AsReadOnlyArray();
        }

        async Task<ScrollingText> CreateText(IReadOnlyArray<TranscriptLine> lines, ITimeline timeline, int mergeFromPrevious, int mergeFromNext)
        {
            // An empty slice yields null, and the caller still wraps it in a ScriptElement.
            if (lines.Count == 0)
                return null;

            var highlighters = await CanvasContext.MediaContext.DesignationsContext.GetHighlighters();

            var textDrawing = new ScrollingText(CanvasContext) { Timeline = timeline };
            Settings.ScrollingTextSettings.CopyTo(textDrawing.Settings, true);

            var highlighter = highlighters.FirstOrDefault(h => h.Id == Designation.Limit.HighlighterId);

            // The designation's own range runs from the first line's video start to the last
            // line's video end, with zero offset.
            var range = new ScrollingTextRange(lines, new TimeRange(lines.First().VideoRange.Begin, lines.Last().VideoRange.End), TimeSpan.Zero, highlighter, true, null);
            var ranges = new System.Collections.Generic.List<ScrollingTextRange> { range };

            // add previous
            if (mergeFromPrevious > 0)
            {
                // Walks back through earlier scenes until enough lines are gathered or the script
                // start is reached. Scenes without a Designation attachment contribute nothing.
                for (var i = Index - 1; i >= 0 && mergeFromPrevious > 0; i--)
                {
                    var sc = Index == 0 ? null : (ISceneRecord)await Canvas.Script.GetChildAt(i, CanvasContext.Repository);
                    if (sc?.Attachment is Designation d)
                    {
                        var unMergedLines = d.Limit.PageLineRange.GetLineCount(d.Parent.Parent.Transcript.LinesPerPage);

                        var otherLines = d.GetDesignationLines(CanvasContext.FileManager);
                        otherLines = otherLines.Skip(otherLines.Count - mergeFromPrevious).Take(mergeFromPrevious).ToReadOnly();
                        if (otherLines.Count > 0)
                        {
                            mergeFromPrevious -= otherLines.Count;

                            // Earlier scenes' ranges carry TimeRange.Empty and a one-day negative
                            // offset, unlike the main range's zero offset.
                            var negativeDuration = -TimeSpan.FromDays(1);
                            var otherRange = new ScrollingTextRange(otherLines, TimeRange.Empty, negativeDuration, highlighters.FirstOrDefault(h => h.Id == d.Limit.HighlighterId), false, null);

                            // Inserting at index 0 leaves the nearest earlier scene right before
                            // this designation's range and farther ones ahead of it.
                            ranges.Insert(0, otherRange);
                        }
                    }
                }
            }

            // add the next set
            if (mergeFromNext > 0)
            {
                // Walks forward, taking each later designation's first lines, until enough are
                // gathered or the script ends.
                for (var i = Index + 1; i < Canvas.Script.ChildCount && mergeFromNext > 0; i++)
                {
                    var sc = Index == Canvas.Script.ChildCount - 1 ? null : (ISceneRecord)await Canvas.Script.GetChildAt(i, CanvasContext.Repository);
                    if (sc?.Attachment is Designation d)
                    {
                        var unMergedLines = d.Limit.PageLineRange.GetLineCount(d.Parent.Parent.Transcript.LinesPerPage);

                        var otherLines = d.GetDesignationLines(CanvasContext.FileManager).Take(mergeFromNext).ToReadOnly();
                        if (otherLines.Count > 0)
                        {
                            mergeFromNext -= otherLines.Count;

                            var positiveDuration = TimeSpan.FromDays(1);
                            // Later scenes' ranges use a one-day positive offset and a time range
                            // from two to three days.
                            var otherRange = new ScrollingTextRange(otherLines, new TimeRange(TimeSpan.FromDays(2), TimeSpan.FromDays(3)), positiveDuration, highlighters.FirstOrDefault(h => h.Id == d.Limit.HighlighterId), false, null);

                            // Appending keeps later scenes after this designation's range, in
                            // script order.
                            ranges.Add(otherRange);
                        }
                    }
                }
            }

            textDrawing.Ranges.AddRange(ranges.AsReadOnlyArray());

            return textDrawing;
        }

        #endregion


        #region Properties
        /// <summary>
        /// Read through CanvasContext on every access, so it reflects the current app settings.
        /// </summary>
        protected DesignationSettings Settings => CanvasContext.AppSettings.DesignationSettings;

        protected IReadOnlyArray<ScriptElement> TextEls { get; set; }

        protected IReadOnlyArray<LinkElement> LinkEls { get; set; }

        protected ScriptElement VideoEl { get; set; }

        public ITimeline VideoTimeline { get; private set; }

        public Designation Designation { get; }

        public TimeRange VideoRange { get; }

        public ISceneRecord Record => SceneRecord;

        #endregion
    }
}
