namespace OblaRo.ViewModels;

/// <summary>
/// Captions of a dialog's Yes/OK and Cancel buttons, given by the caller.
/// </summary>
public class OkCancelCaptionConfig : IOkCancelCaptionConfig
{
    public string YesOkCaption { get; set; } = null!;

    public string CancelCaption { get; set; } = null!;
}
