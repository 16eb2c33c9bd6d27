using System;

namespace OblaRo.Comparers;

/// <summary>
/// Determines how two objects are matched by text when comparing.
/// </summary>

[Flags]
public enum PartialMatchCriteria
{
    Exact = 0,
    IgnoreCase = 1,
    /// <summary>
    /// Value 12 sets two bits (4 and 8), so check it with HasFlag rather than testing a single bit.
    /// </summary>
    IgnorePunctuation = 12,
    XContainsY = 16,
    YContainsX = 32,
    /// <summary>
    /// 48 is XContainsY and YContainsX combined (16 + 32).
    /// </summary>
    EitherContainsOther = 48,
    XBeginsWithY = 64,
    YBeginsWithX = 128,
    /// <summary>
    /// 240 covers bits 16 through 128; mask with it to get only the partial-match mode.
    /// </summary>
    PartialMatchMask = 240,
}
