namespace OblaRo.ViewModels;

/// <summary>
/// The order of a message box's buttons.
/// </summary>
public enum MessageBoxButtonOrder
{
    CancelNoYes,
    YesNoCancel,
    CancelDefault
}
