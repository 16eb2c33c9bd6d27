namespace OblaRo.ViewModels;

/// <summary>
/// Captions of a dialog's Yes/OK, No and Cancel buttons.
/// </summary>
public interface IYesNoCancelCaptionConfig : IOkCancelCaptionConfig
{
    string NoCaption { get; set; }
}
