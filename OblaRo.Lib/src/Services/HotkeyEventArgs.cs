/*
 * Event data for a triggered hotkey and the view model it came from. IsHandled is settable by
 * handlers.
 */
using OblaRo.Commands;
using OblaRo.ViewModels;

namespace OblaRo.Services;

public class HotkeyEventArgs : EventArgs
{
    public HotkeyEventArgs(IHotkey hotkey, IViewModel source)
    {
        Hotkey = hotkey;
        Source = source;
    }

    public bool IsHandled { get; set; }
    public IHotkey Hotkey { get; }
    public IViewModel Source { get; }
}
