/*
 * Extension methods that change a command's hotkeys through ICommand and honor its
 * IsHotkeyReadOnly flag.
 */
using OblaRo.Threading;
using System;

namespace OblaRo.Commands
{
  public static class CommandExtensions
  {
    #region TrySetHotkey

    /// <summary>
    /// Returns false when the command is read-only and not forced, or when an ArgumentException is
    /// thrown. A forced call clears IsHotkeyReadOnly before parsing, so the flag stays cleared even
    /// if parsing then fails.
    /// </summary>
    public static bool TrySetHotkey(this ICommand c, string hotkey, bool isDefault, bool forceUnsetReadOnly = false)
    {
      try
      {
        if (c.IsHotkeyReadOnly && !forceUnsetReadOnly) return false;

        if (forceUnsetReadOnly) c.IsHotkeyReadOnly = false;

        var h = c.CommandContext.CommandManager.CreateHotkey(hotkey);

        SetHotkey(c, h, isDefault);

        return true;
      }
      catch (ArgumentException)
      {

      }

      return false;
    }

    #endregion

    #region SetHotkey

    public static void SetHotkey(this ICommand c, IHotkey? hotkey, bool isDefault)
    {
      if (c.IsHotkeyReadOnly) throw new InvalidOperationException();

      if (hotkey == null) hotkey = c.CommandContext.CommandManager.CreateHotkey();

      // Each property receives its own clone, so the default and the current hotkey never share an
      // instance.
      if (isDefault) c.DefaultHotkey = hotkey.Clone();

      c.Hotkey = hotkey.Clone();
    }

    #endregion

    #region ResetHotkey

    public static void ResetHotkey(this ICommand c)
    {
      if (c.IsHotkeyReadOnly) throw new InvalidOperationException();

      // With no default set, the hotkey is reset to a fresh one from CreateHotkey().
      c.Hotkey = c.DefaultHotkey?.Clone() ?? c.CommandContext.CommandManager.CreateHotkey();
    }

    #endregion
  }
}
