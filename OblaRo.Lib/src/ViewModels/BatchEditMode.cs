/*
 * Four batch edit modes numbered 0 to 3, with AddText as the default.
 */
namespace OblaRo.ViewModels;

public enum BatchEditMode
{
    AddText = 0,
    ReplaceText = 1,
    Format = 2,
    ClearAll = 3,
}
