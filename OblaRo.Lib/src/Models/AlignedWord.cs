/*
 * Pairs one word's text with the time range it was placed at and an index, exposing the range's
 * begin and end directly and printing as the bracketed range followed by the text.
 */
#nullable enable annotations

using System;

using OblaRo.Data;

#nullable restore

namespace OblaRo.Models;

public class AlignedWord
{
    public AlignedWord(string text, TimeRange range, int index)
    {
        Range = range;
        Text = text;
        Index = index;
    }

    public override string ToString() => $"[{Range}] {Text}";
    public TimeSpan Begin => Range.Begin;
    public TimeSpan End => Range.End;
    public TimeRange Range { get; }
    public string Text { get; }
    public int Index { get; }
}
