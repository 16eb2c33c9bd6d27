using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.ViewModels;
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using IHasTimeline = OblaRo.Graphics.Animation.IHasTimeline;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing;

/// <summary>
/// Represents a <see cref="Drawing"/> with media content
/// that can be rendered by a <see cref="Canvas"/> or <see cref="IDrawingDecoration"/>.
/// </summary>
public class AudiovisualDrawing :
    MediaDrawing,
    ITimelineSource,
    IHasTimeline
{
    private IDisposable? _endSubscription;

    /// <summary>
    /// Initializes a new instance of <see cref="AudiovisualDrawing"/>
    /// using the provided <paramref name="record"/>.
    /// </summary>
    public AudiovisualDrawing(MediaRecordSet record)
        : base(record)
    {
        CanUserZoom = true;
        CanUserCrop = false;
        DisplayName = "Video";
    }

    /// <inheritdoc />
    public override CanvasDrawing CloneEmpty()
    {
        return new AudiovisualDrawing(RecordSet);
    }

    /// <summary>
    /// Sets the fill of the <see cref="AudiovisualDrawing"/>.
    /// </summary>
    public void SetFill(MediaBrush brush)
    {
        // Both are set together so the style fill and MediaBrush stay the same brush.
        Style.Fill = brush;
        MediaBrush = brush;
    }

    /// <inheritdoc />
    public override bool CanHaveAnnotation(Annotation annotation)
    {
        // Callout and highlight annotations are not supported on audio/video drawings
        switch (annotation) {
            case CalloutAnnotation:
            case HighlightAnnotation:
                return false;
            default:
                return base.CanHaveAnnotation(annotation);
        }
    }

    /// <inheritdoc />
    protected override void UnbindCanvas(Canvas canvas)
    {
        base.UnbindCanvas(canvas);

        // Drops the end-of-range handler so a detached drawing cannot hide itself later.
        _endSubscription?.Dispose();

        // Pausing is not awaited; faults are only logged.
        Timeline
            ?.Pause()
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <inheritdoc />
    protected override void OnFillChanged(ChangeEventArgs<Brush> brush)
    {
        base.OnFillChanged(brush);

        // Any subscription for the previous fill is released before a new one may be made, so only
        // one is ever active.
        _endSubscription?.Dispose();

        if (brush.Value is MediaBrush mb) {
            if (mb.Media is IAudiovisualMedia av) {
                // The end-of-range handler is attached only for segment sources.
                if (RecordSet.MediaSourceRecord is AudiovisualSegment) {
                    // A weak subscription, so the media does not keep this drawing alive.
                    _endSubscription = av.WeakSubscribe<ITimeline>(nameof(ITimeline.EndCueRange), Av_EndCueRange);
                }
            }
        }
    }

    private void Av_EndCueRange(object? sender, EventArgs e)
    {
        if (CanvasContext is ICanvasViewModelContext cvmc) {
            if (cvmc.AppSettings.Audiovisuals.BlankScreenWhenPresentedDesignationCompletes) {
                // Hides the drawing when playback reaches the end of its range, only if the app
                // setting asks for it.
                IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Gets the underlying <see cref="IAudiovisualMedia"/>.
    /// </summary>
    public new IAudiovisualMedia? Media {
        get {
            if (base.Media is { } media) {
                // Throws if the base media is not audiovisual, rather than returning null.
                Guard.IsOfType<IAudiovisualMedia>(media);
                return (IAudiovisualMedia)media;
            } else {
                return null;
            }
        }
    }

    /// <inheritdoc cref="ITimelineSource.Timeline"/>
    public ITimeline? Timeline {
        get {
            switch (this.GetFill()) {
                case MediaBrush { Media: IAudiovisualMedia av }:
                    return av;
                default:
                    // Returns the empty timeline instead of null when the fill has no audiovisual
                    // media.
                    return Animation.Timeline.Empty;
            }
        }
    }
}
