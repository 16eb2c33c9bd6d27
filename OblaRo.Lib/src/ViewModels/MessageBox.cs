/*
 * Every builder goes through Create, which derives button visibility from which captions are null.
 * The Info, Question and Warning forms pass neither a No nor a Cancel caption. The WithCancel
 * forms pass no No caption and then force Cancel on. CopyTo moves a finished configuration onto
 * another one.
 */
namespace OblaRo.ViewModels;

/// <summary>
/// Builds message box configurations. The Yes/OK button is always shown; the No and Cancel
/// buttons are shown when given a caption, and the Cancel button always by the WithCancel forms.
/// </summary>
public static class MessageBox
{
    /// <summary>
    /// Null arguments are stored as null despite the non-nullable properties. For example,
    /// Create("Save?", NoText: "Discard") shows Yes and No but hides Cancel, with the Info icon and
    /// CancelNoYes order.
    /// </summary>
    public static MessageBoxConfig Create(string? message = null, string? HeaderText = null, string? YesText = null,
        string? NoText = null, string? CancelText = null, MessageBoxIcon icon = MessageBoxIcon.Info,
        MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.CancelNoYes)
        => new MessageBoxConfig
        {
            Message = message!,
            Title = HeaderText!,
            YesOkCaption = YesText!,
            NoCaption = NoText!,
            CancelCaption = CancelText!,
            Icon = icon,
            ButtonOrder = buttonOrder,
            IsYesOptionVisible = true,
            IsNoOptionVisible = NoText != null,
            IsCancelOptionVisible = CancelText != null,
        };

    /// <summary>
    /// Only the Yes/OK button shows, since these forms give no No or Cancel caption.
    /// </summary>
    public static MessageBoxConfig Info(string? message = null, string? HeaderText = null, string? YesText = null)
        => Create(message, HeaderText, YesText, icon: MessageBoxIcon.Info);

    public static MessageBoxConfig Question(string? message = null, string? HeaderText = null, string? YesText = null)
        => Create(message, HeaderText, YesText, icon: MessageBoxIcon.Question);

    public static MessageBoxConfig Warning(string? message = null, string? HeaderText = null, string? YesText = null)
        => Create(message, HeaderText, YesText, icon: MessageBoxIcon.Warning);

    /// <summary>
    /// No stays hidden because its caption is null. Cancel shows even when CancelText is null; its
    /// caption is then null, so CopyTo leaves the destination's own Cancel caption in place.
    /// </summary>
    public static MessageBoxConfig QuestionWithCancel(string? message = null, string? HeaderText = null, string? YesText = null,
        string? CancelText = null, MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.CancelNoYes)
        => WithCancel(Create(message, HeaderText, YesText, null, CancelText, MessageBoxIcon.Question, buttonOrder));

    public static MessageBoxConfig WarningWithCancel(string? message = null, string? HeaderText = null, string? YesText = null,
        string? CancelText = null, MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.CancelNoYes)
        => WithCancel(Create(message, HeaderText, YesText, null, CancelText, MessageBoxIcon.Warning, buttonOrder));

    /// <summary>
    /// Copies a configuration onto a dialog (or another configuration). Null text leaves the
    /// destination's own text in place.
    /// </summary>
    public static void CopyTo(IMessageBoxConfig source, IMessageBoxConfig destination)
    {
        // These checks matter because Create can leave any text null; skipping it keeps whatever
        // text the destination already has.
        if (source.Title != null) destination.Title = source.Title;
        if (source.Message != null) destination.Message = source.Message;
        if (source.YesOkCaption != null) destination.YesOkCaption = source.YesOkCaption;
        if (source.NoCaption != null) destination.NoCaption = source.NoCaption;
        if (source.CancelCaption != null) destination.CancelCaption = source.CancelCaption;
        if (source.ApplyToAllCaption != null) destination.ApplyToAllCaption = source.ApplyToAllCaption;
        // The icon, order and flags are copied unconditionally, false values included, so the
        // destination shows exactly the buttons the source does.
        destination.Icon = source.Icon;
        destination.ButtonOrder = source.ButtonOrder;
        destination.IsYesOptionVisible = source.IsYesOptionVisible;
        destination.IsNoOptionVisible = source.IsNoOptionVisible;
        destination.IsCancelOptionVisible = source.IsCancelOptionVisible;
        destination.IsApplyToAllVisible = source.IsApplyToAllVisible;
        destination.ApplyToAll = source.ApplyToAll;
        destination.ProgressBarVisible = source.ProgressBarVisible;
    }

    /// <summary>
    /// Changes the given configuration in place and returns that same object.
    /// </summary>
    private static MessageBoxConfig WithCancel(MessageBoxConfig config)
    {
        config.IsCancelOptionVisible = true;
        return config;
    }
}
