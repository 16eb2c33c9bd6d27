/*
 * Describes the outcome of a text search: a list of matches, each made of spans that point at a
 * range inside a transcript line, plus an optional current match. The info struct is immutable, so
 * changing the current match builds a new value over the same match list.
 */
#nullable enable annotations

using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

#nullable restore

namespace OblaRo.ViewModels.Designations;

public readonly struct TextSearchMatchInfo
{
    private readonly IReadOnlyArray<TextSearchMatch> _matches;

    public TextSearchMatchInfo(IReadOnlyArray<TextSearchMatch> matches, TextSearchMatch? activeMatch = null)
    {
        _matches = matches;
        ActiveMatch = activeMatch;
    }

    public TextSearchMatchInfo WithActiveMatch(TextSearchMatch match) => new(Matches, match);
    public TextSearchMatchInfo WithNoActiveMatch() => new(Matches, null);

    public static TextSearchMatchInfo None { get; } = new();

    /// <summary>
    /// A default-constructed value, including None, has a null field, so this falls back to an
    /// empty array and HasMatch reads false.
    /// </summary>
    public IReadOnlyArray<TextSearchMatch> Matches => _matches ?? ReadOnlyArray<TextSearchMatch>.Empty;
    public TextSearchMatch? ActiveMatch { get; }
    public bool HasMatch => Matches.Count > 0;
}

public class TextSearchMatch
{
    /// <summary>
    /// A single range in one line becomes a match with exactly one span.
    /// </summary>
    public TextSearchMatch(RangeI range, ITranscriptLineViewModel line)
        : this(ReadOnlyArray.AsReadOnlyArrayOf(
            new TextSearchMatchSpan(range, line))) { }

    public TextSearchMatch(IReadOnlyArray<TextSearchMatchSpan> spans)
    {
        Spans = spans;
        // Built once from the spans; a line holding several spans of the same match is listed only
        // once.
        Lines = Spans.Select(s => s.Line).Distinct().ToReadOnly();
    }

    public IReadOnlyArray<TextSearchMatchSpan> Spans { get; set; }
    public IReadOnlyArray<ITranscriptLineViewModel> Lines { get; set; }
}

public class TextSearchMatchSpan
{
    public TextSearchMatchSpan(RangeI range, ITranscriptLineViewModel line)
    {
        Range = range;
        Line = line;
    }

    public ITranscriptLineViewModel Line { get; }
    public RangeI Range { get; }
}
