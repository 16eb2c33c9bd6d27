namespace OblaRo.Extensions;

/// <summary>
/// Where StringExtensions.Mask puts the hidden characters.
/// </summary>
public enum StringMaskPosition
{
    /// <summary>The start is hidden; the last characters show.</summary>
    Begin,

    /// <summary>The end is hidden; the first characters show.</summary>
    End,
}
