/*
 * Bundles the words that were placed in time with the transcript words they came from, and derives
 * an overall time span and a score from both when constructed. The span ignores times at or below
 * zero, and the score compares total character counts rather than word counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Data;

namespace OblaRo.Models;

public class WordAlignment
{
    public WordAlignment(IReadOnlyList<AlignedWord> aligned, IReadOnlyList<string> transcript)
    {
        Transcript = transcript;
        Aligned = aligned;
        Range = GetTimeRange(aligned);
        Score = ComputeScore(aligned, transcript);
    }

    public static TimeRange GetTimeRange(IReadOnlyList<AlignedWord> words)
    {
        // Times at or below zero are dropped first; if none remain, DefaultIfEmpty supplies zero,
        // and the check below then returns Empty.
        var min = words.Select(w => w.Begin).Where(t => t > TimeSpan.Zero).DefaultIfEmpty().Min();
        var max = words.Select(w => w.End).Where(t => t > TimeSpan.Zero).DefaultIfEmpty().Max();

        if (min <= TimeSpan.Zero || max <= min) return TimeRange.Empty;

        return new TimeRange(min, max);
    }

    private static float ComputeScore(IReadOnlyList<AlignedWord> aligned, IReadOnlyList<string> transcript)
    {
        // An empty list on either side scores zero before any division is attempted.
        if (aligned.Count == 0 || transcript.Count == 0) return 0f;

        var total = transcript.Select(w => w.Length).DefaultIfEmpty().Sum();
        var matched = aligned.Select(w => w.Text.Length).DefaultIfEmpty().Sum();

        // Divides the smaller character total by the larger: 8 transcript characters against 6
        // aligned gives 6/8 = 0.75, and 8 aligned against 6 transcript gives 6/8 = 0.75 as well.
        return matched >= total ? (float)total / matched : (float)matched / total;
    }

    public IReadOnlyList<string> Transcript { get; }
    public IReadOnlyList<AlignedWord> Aligned { get; }
    public TimeRange Range { get; }
    public float Score { get; }

    public static WordAlignment Empty { get; } = new(Array.Empty<AlignedWord>(), Array.Empty<string>());
}
