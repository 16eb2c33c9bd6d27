namespace OblaRo.ViewModels;

/// <summary>
/// Captions of a dialog's Yes/OK and Cancel buttons.
/// </summary>
public interface IOkCancelCaptionConfig
{
    string YesOkCaption { get; set; }

    string CancelCaption { get; set; }
}
