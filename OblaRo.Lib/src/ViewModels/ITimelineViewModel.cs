/*
 * Timeline view model contract: a position and a view range, each with a change event, a scrub
 * session, zoom and view-range scaling, progress values, and a waveform source with an initial
 * view range.
 */
using OblaRo.Drawing.Animation;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.ViewModels;

public interface ITimelineViewModel : IViewModel
{
    event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;

    event EventHandler<ValueChangeEventArgs<TimeRange>> ViewRangeChanged;

    /// <summary>
    /// BeginScrub and EndScrub form a pair that brackets one scrub.
    /// </summary>
    void BeginScrub();

    void EndScrub();

    void ZoomOut();

    void ZoomIn();

    void ZoomFull();

    /// <summary>
    /// scaleFactor is 1.0 unless given, and ScaleViewRange takes a null center when none is passed.
    /// </summary>
    void RecenterViewRange(TimeSpan centerPosition, float scaleFactor = 1.0f);

    void ScaleViewRange(float factor, TimeSpan? centerPosition = null);

    void SetWaveform(string waveformSourcePath, TimeRange initialViewRange);

    ITimeline Timeline { get; set; }

    /// <summary>
    /// Backing property for "Position".
    /// </summary>
    TimeSpan Position { get; set; }

    /// <summary>
    /// Backing property for "ActiveRange".
    /// </summary>
    TimeRange ActiveRange { get; set; }

    /// <summary>
    /// Backing property for "ViewRange".
    /// </summary>
    TimeRange ViewRange { get; set; }

    /// <summary>
    /// TimeElapsed, TimeRemaining and PercentComplete are read-only progress values.
    /// </summary>
    TimeSpan TimeElapsed { get; }

    TimeSpan TimeRemaining { get; }

    float PercentComplete { get; }

    string WaveformSourcePath { get; }

    bool RepositionToCenter { get; set; }
}
