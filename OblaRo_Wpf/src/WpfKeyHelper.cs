using System.Windows.Input;

namespace OblaRo;

/// <summary>
/// Reads hotkeys from WPF key events.
/// </summary>
public static class WpfKeyHelper
{
    /// <summary>
    /// The key pressed, also when Windows reports it as a system key (with Alt) or as processed
    /// by the input method.
    /// </summary>
    public static Key GetKey(KeyEventArgs e)
    {
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
    }

    /// <summary>
    /// The modifier keys held while the key was pressed.
    /// </summary>
    public static ModifierKeys GetModifierKeys(KeyEventArgs e)
    {
        return e.KeyboardDevice?.Modifiers ?? Keyboard.Modifiers;
    }

    /// <summary>
    /// A hotkey needs a key other than a modifier key on its own.
    /// </summary>
    public static bool IsValidHotkey(KeyEventArgs e) => IsValidHotkey(GetKey(e));

    public static bool IsValidHotkey(Key key) => key != Key.None && !IsModifierKey(key);

    public static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
    }
}
