/*
 * Carries status bar settings to and from XML in the same way as the other settings DTOs. The
 * constructor wraps each field of a PresentationStatusBarSettings. CopyTo writes back only the
 * fields present, so XML elements that are missing keep the destination's current values.
 */
using OblaRo.Settings;

namespace OblaRo.Dto;

public class PresentationStatusBarSettingsDto : DataTransferObject<PresentationStatusBarSettings>
{
    /// <summary>
    /// Parameterless constructor for XmlSerializer; all properties start null until deserialization
    /// fills them.
    /// </summary>
    public PresentationStatusBarSettingsDto()
    {
    }

    /// <summary>
    /// Reads every field of s, so s must be non-null; the text style is always wrapped, even when
    /// the other values are defaults.
    /// </summary>
    public PresentationStatusBarSettingsDto(PresentationStatusBarSettings s)
    {
        TextStyle                   = new StyleDto(s.TextStyle);
        ShowPlaybackTime            = Create(s.ShowPlaybackTime);
        IsVisible                   = Create(s.IsVisible);
        Position                    = Create(s.Position);
        HideIdWhenPlaybackTimeShown = Create(s.HideIdWhenPlaybackTimeShown);
        ShowMillisecondsInPlaybackTime = Create(s.ShowMillisecondsInPlaybackTime);
        ShowAudiovisualName            = Create(s.ShowAudiovisualName);
        ShowDesignationSceneId         = Create(s.ShowDesignationSceneId);
    }

    /// <summary>
    /// Each value is assigned only when TryGetValue reports one. The deepCopy flag is not used by
    /// this method.
    /// </summary>
    public override void CopyTo(PresentationStatusBarSettings destination, bool deepCopy = false)
    {
        if (IsVisible.TryGetValue(out var isVisible))
            destination.IsVisible = isVisible;

        if (Position.TryGetValue(out var position))
            destination.Position = position;

        if (ShowPlaybackTime.TryGetValue(out var showPlaybackTime))
            destination.ShowPlaybackTime = showPlaybackTime;

        if (HideIdWhenPlaybackTimeShown.TryGetValue(out var hideIdWhenPlaybackTimeShown))
            destination.HideIdWhenPlaybackTimeShown = hideIdWhenPlaybackTimeShown;

        if (ShowMillisecondsInPlaybackTime.TryGetValue(out var showMillisecondsInPlaybackTime))
            destination.ShowMillisecondsInPlaybackTime = showMillisecondsInPlaybackTime;

        if (ShowAudiovisualName.TryGetValue(out var showAudiovisualName))
            destination.ShowAudiovisualName = showAudiovisualName;

        if (ShowDesignationSceneId.TryGetValue(out var showDesignationSceneId))
            destination.ShowDesignationSceneId = showDesignationSceneId;

        // The text style is copied into destination's existing style object rather than replacing
        // it, and is skipped when the DTO has none.
        TextStyle?.CopyTo(destination.TextStyle);
    }

    public StyleDto TextStyle                   { get; set; }
    public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTime            { get; set; }
    public ValueDto<bool>                  IsVisible                   { get; set; }
    public ValueDto<StatusBarPosition> Position                    { get; set; }
    public ValueDto<bool>                  HideIdWhenPlaybackTimeShown { get; set; }
    public ValueDto<bool>                  ShowMillisecondsInPlaybackTime { get; set; }
    public ValueDto<bool>                  ShowAudiovisualName            { get; set; }
    public ValueDto<bool>                  ShowDesignationSceneId         { get; set; }
}
