namespace OblaRo;

/// <summary>
/// A key combination bound to a command; platforms add the key itself (see IWindowsHotkey).
/// </summary>
public interface IHotkey : IEquivalence, ICanClone<IHotkey>, ICanCopyTo<IHotkey>
{
    /// <summary>
    /// True for the "no hotkey" value.
    /// </summary>
    bool IsNone { get; }

    /// <summary>
    /// Gets the name for this hotkey.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Gets the digit of a number key, such as 3 for the 3 key.
    /// </summary>
    bool TryGetDigit(out int digit);
}
