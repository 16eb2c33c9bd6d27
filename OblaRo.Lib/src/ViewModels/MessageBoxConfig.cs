namespace OblaRo.ViewModels;

/// <summary>
/// A message box configuration built before the dialog exists; see <see cref="MessageBox"/>.
/// A caption left null keeps the dialog's own caption.
/// </summary>
public class MessageBoxConfig : IMessageBoxConfig
{
    public string Title { get; set; } = null!;

    public string Message { get; set; } = null!;

    public MessageBoxIcon Icon { get; set; }

    public MessageBoxButtonOrder ButtonOrder { get; set; }

    public bool IsYesOptionVisible { get; set; }

    public bool IsNoOptionVisible { get; set; }

    public bool IsCancelOptionVisible { get; set; }

    public bool IsApplyToAllVisible { get; set; }

    public string ApplyToAllCaption { get; set; } = null!;

    public bool ApplyToAll { get; set; }

    public bool ProgressBarVisible { get; set; }

    public string YesOkCaption { get; set; } = null!;

    public string NoCaption { get; set; } = null!;

    public string CancelCaption { get; set; } = null!;
}
