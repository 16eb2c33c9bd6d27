namespace OblaRo.ViewModels;

/// <summary>
/// What a message box shows: title, message, icon, which buttons with which captions and in
/// which order, and the apply-to-all choice.
/// </summary>
public interface IMessageBoxConfig : IYesNoCancelCaptionConfig
{
    string Title { get; set; }

    string Message { get; set; }

    MessageBoxIcon Icon { get; set; }

    MessageBoxButtonOrder ButtonOrder { get; set; }

    bool IsYesOptionVisible { get; set; }

    bool IsNoOptionVisible { get; set; }

    bool IsCancelOptionVisible { get; set; }

    bool IsApplyToAllVisible { get; set; }

    string ApplyToAllCaption { get; set; }

    bool ApplyToAll { get; set; }

    bool ProgressBarVisible { get; set; }
}
