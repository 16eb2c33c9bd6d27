namespace OblaRo.ViewModels;

/// <summary>
/// The icon a message box shows beside its message.
/// </summary>
public enum MessageBoxIcon
{
    Info,
    Question,
    Warning
}
