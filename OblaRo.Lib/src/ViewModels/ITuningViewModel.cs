/*
 * Tuning state for a clip and a link: start, stop and duration times with untuned flags, whether
 * each can be tuned, which point is being tuned, and a mode whose changes raise async ModeChanging
 * and ModeChanged events.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface ITuningViewModel : IViewModel
{
    /// <summary>
    /// AsyncEventHandler lets mode-change handlers run as awaitable work, and the args carry a
    /// TuningMode change.
    /// </summary>
    event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanging;

    event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanged;

    event EventHandler? TunePositionReset;

    void Refresh();

    void Reset();

    #region Backing Properties

    IClipRecord? Clip { get; set; }

    ILinkRecord? Link { get; set; }

    /// <summary>
    /// The times are nullable TimeSpans, so a clip start, clip stop or link start can be absent.
    /// </summary>
    TimeSpan? ClipStartTime { get; set; }

    TimeSpan? ClipStopTime { get; set; }

    /// <summary>
    /// ClipDuration is get-only, beside the settable start and stop times.
    /// </summary>
    TimeSpan? ClipDuration { get; }

    bool IsClipStartUntuned { get; set; }

    bool IsClipStopUntuned { get; set; }

    TimeSpan? LinkStartTime { get; set; }

    bool IsLinkStartUntuned { get; set; }

    bool HasClip { get; }

    bool HasLink { get; }

    bool CanTuneLink { get; set; }

    bool CanTuneClip { get; set; }

    bool IsTuningClipStart { get; set; }

    bool IsTuningClipStop { get; set; }

    bool IsTuningLinkStart { get; set; }

    TuningMode Mode { get; set; }

    #endregion
}

/// <summary>
/// The explicit values 0 to 2 fix the number of each mode.
/// </summary>
public enum TuningMode
{
    Start = 0,
    Stop = 1,
    Link = 2
}
