/*
 * Plays one media record as a scene on the script canvas. OnLoad asks the media provider for
 * drawings, takes the first audiovisual drawing's timeline, or a plain wait timeline spanning the
 * scene duration when there is none or its media failed. It binds that timeline to SceneTimeline
 * through SetSceneTimelineSource. It then wraps each drawing in a pane of a media element, which
 * it references and adds to the canvas. OnUnload removes and releases that element and swaps in
 * empty timelines. Auto-advance is stored on the scene record's attributes when the record is a
 * scene record.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing.Animation;

public class MediaAnimation : SceneAnimation, IMediaAnimation
{
    /// <summary>
    /// The record's own time range is shifted by offset to place the scene in the script.
    /// </summary>
    public MediaAnimation(ISceneRecord record, TimeSpan offset, int index, ScriptCanvas container)
        : this(record, record.TimeRange.Offset(offset), index, container)
    {
    }

    public MediaAnimation(IMediaRecord record, TimeRange range, int index, ScriptCanvas container)
        : base(range, index, container)
    {
        // SceneRecord stays null for non-scene media, and HasSceneRecord switches auto-advance to
        // the base implementation in that case.
        SceneRecord = record as ISceneRecord;
        Record = record;
    }

    private ScriptElement MediaEl { get; set; }
    protected bool HasSceneRecord => SceneRecord != null;

    protected ISceneRecord SceneRecord { get; }

    public ITimeline WaitTimeline { get; protected set; }

    public IMediaRecord Record { get; }
    public bool IsLastInScript => Index == Canvas.Script.ChildCount - 1;

    public bool DidAutoAdvanceTo { get; set; }

    public override bool IsAutoAdvance
    {
        get => HasSceneRecord
            ? SceneRecord?.Attributes?.IsAutoAdvance ?? false
            : base.IsAutoAdvance;
        set
        {
            if (HasSceneRecord)
                SceneRecord.GetAttributes().IsAutoAdvance = value;
            else
                base.IsAutoAdvance = value;
        }
    }

    protected override async Task OnLoad(ICaseContext caseContext, CancellationToken token = default)
    {
        IMediaRecord record = Record;
        ReferenceHoldingList<MediaDrawing> drawings =
            await CanvasContext.MediaProvider.GetMediaDrawings(record.AsReadOnlyArrayOf(), false,
                CanvasContext, token);

        // With no drawings, no timeline is bound and no element is added.
        if (drawings.Count == 0)
            return;

        AudiovisualDrawing av = drawings.ReadOnly.OfType<AudiovisualDrawing>().FirstOrDefault();

        ITimeline timeline = av?.Timeline;
        if (timeline == null || av?.HasFailedMedia == true)
        {
            // Scene duration defaults to zero when the record is not a scene record, and
            // WaitTimeline is set only on this fallback path.
            timeline = new Timeline(true, new TimeRange(TimeSpan.Zero, SceneRecord?.Duration ?? TimeSpan.Zero));
            WaitTimeline = timeline;
        }

        // The media record's own range is preferred, and the timeline's total range is used when
        // it has none.
        TimeRange avRange = (av?.RecordSet.MediaRecord as IHasDuration)?.TimeRange ??
                            timeline.TotalRange;

        await SetSceneTimelineSource(timeline, avRange);

        MediaContainer container = new(CanvasContext);
        container.Panes.SetItems(
            drawings.ReadOnly.SelectToReadOnly(d => new MediaPane { Children = { d } })
        );
        MediaElement mediaElement = new(Range.Begin, container, true, false, Canvas.CanvasContext);
        // The reference taken here is released in OnUnload after the element is removed from the
        // canvas.
        await mediaElement.AddReference();
        MediaEl = mediaElement;
        await Canvas.Elements.Add(Canvas.MediaElementContainer, mediaElement);

        Log.DebugOut("Loaded media scene. " + this.ToDiagnostic());

        // The panes now hold the drawings, so the provider's holding list is emptied.
        drawings.Clear();
    }

    protected override async Task OnUnload()
    {
        if (MediaEl is not null)
        {
            await Canvas.Elements.Remove(Canvas.MediaElementContainer, MediaEl);
            await MediaEl.RemoveReference();
        }

        MediaEl = null;

        Log.DebugOut("Unloaded media scene. " + this.ToDiagnostic());

        Timeline = new Timeline();
        SceneTimeline.Source = new Timeline();
    }

    protected virtual async Task SetSceneTimelineSource(ITimeline timeline, TimeRange sourceRange)
    {
        // The source is paused and its cue range reset before seeking, so it does not run while
        // being rebound.
        await timeline.Pause();
        timeline.ResetCueRange();

        if (!await timeline.Seek(sourceRange.Begin))
            Log.Error("Failed to seek to the specified position in the scene.",
                LogAspect.Presentation_Scene_Playback);
        // The cue range stops 10ms short of the end. For a source range of 5s to 15s, it is 5s to
        // 14.99s.
        timeline.CueRange = new TimeRange(sourceRange.Begin, sourceRange.End - TimeSpan.FromMilliseconds(10));

        // Offset, duration and source change inside one suspension scope. With a range starting at
        // 5s, offset is -5s, so scene time 0 maps to source time 5s.
        using (SceneTimeline.BeginNotifySuspensionScope(false))
        {
            TimeSpan offset = -sourceRange.Begin;
            SceneTimeline.SetOffset(offset, sourceRange.Duration);
            SceneTimeline.Source = timeline;
        }

        // If the scene position is not at zero after the source is attached, the source is sought
        // to the range start again.
        if (!SceneTimeline.Position.IsEquivalent(TimeSpan.Zero))
            if (!await timeline.Seek(sourceRange.Begin))
                Log.Error("Failed to seek to the specified position in the scene.",
                    LogAspect.Presentation_Scene_Playback);
    }
}
