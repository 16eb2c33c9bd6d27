namespace OblaRo.Models;

/// <summary>
/// Provides naming conventions or 'policies' to apply to media ids,
/// such as "#105" becomes "105" if <see cref="RemoveInvalidCharacters"/>
/// is specified.
/// </summary>
[Flags]
public enum MediaIdParseOption
{
    /// <summary>
    /// No options.
    /// </summary>
    None = 0,

    /// <summary>
    /// Remove characters that are inappropriate,
    /// i.e. "#105" becomes "105".
    /// </summary>
    RemoveInvalidCharacters = 1 << 0,

    /// <summary>
    /// Removes extraneous leading 0s,
    /// i.e. "001" becomes "1".
    /// </summary>
    RemoveLeadingZeroes = 1 << 1,

    /// <summary>
    /// Replace inappropriate separators with underscores, i.e.
    /// "JoeTL-1" or "Joe TL 1" becomes "Joe_TL_1".
    /// </summary>
    ReplaceSeparatorsWithUnderscores = 1 << 2,
    /// <summary>
    /// Bits 4 to 7 are unassigned; ForceL1Media sits apart at bit 8.
    /// </summary>
    ConvertToUppercase = 1 << 3,
    ForceL1Media = 1 << 8,

    /// <summary>
    /// Clean combines the first two options, so "#007" becomes "7".
    /// </summary>
    Clean = RemoveInvalidCharacters | RemoveLeadingZeroes,
}
