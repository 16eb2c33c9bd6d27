namespace OblaRo.ViewModels;

/// <summary>
/// Prompt dialog that asks for a timecode kept between Minimum and Maximum.
/// </summary>
public interface ITimecodePromptDialogViewModel : IPromptDialogViewModel
{
    /// <summary>
    /// The max timecode allowed.
    /// </summary>
    [
        AffectsValidation(nameof(TimecodeValue)),
    ]
    TimeSpan Maximum { get; set; }

    /// <summary>
    /// The min timecode allowed.
    /// </summary>
    [
        AffectsValidation(nameof(TimecodeValue)),
    ]
    TimeSpan Minimum { get; set; }

    /// <summary>
    /// The backing property for "Timecode".
    /// </summary>
    TimeSpan TimecodeValue { get; set; }
}
