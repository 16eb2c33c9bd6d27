using OblaRo.Extensions;
using OblaRo.Threading;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Puts the heard times of the aligned transcript words in order: each time is bounded by the
/// audio (0 to its duration), and a word that overlaps the word heard before it ends the earlier
/// word where it begins, or, when it begins even before that word, starts where that word ends.
/// Words heard in the audio only take no part; they are dropped later.
/// </summary>
public sealed class AdjacencyOptimizer
{
    private readonly List<TranscribedWord> _words;
    private readonly TimeSpan _duration;

    public AdjacencyOptimizer(List<TranscribedWord> words, double duration)
    {
        _words = words;
        _duration = TimeSpan.FromSeconds(Math.Max(0, duration));
    }

    public List<TranscribedWord> Optimize(IExecutionStatus status)
    {
        TranscribedWord? previous = null;

        for (var i = 0; i < _words.Count; i++)
        {
            status.ThrowIfCancellationRequested();

            var word = _words[i];
            if (word.MatchLevel == TranscriptionMatchLevel.FoundInAudioOnly || word.TranscriptTimeRange is not { IsEmpty: false } range)
                continue;

            var begin = Clamp(range.Begin);
            var end = Clamp(range.End);

            if (previous?.TranscriptTimeRange is { IsEmpty: false } before && begin < before.End)
            {
                if (begin >= before.Begin)
                {
                    previous.TranscriptTimeRange = before.Begin.To(begin);
                }
                else
                {
                    begin = before.End;
                    if (end < begin)
                        end = begin;
                }
            }

            word.TranscriptTimeRange = begin.To(end);
            previous = word;

            status.PercentComplete = (float)(i + 1) / _words.Count;
        }

        status.PercentComplete = 1;
        return _words;
    }

    private TimeSpan Clamp(TimeSpan time) => time < TimeSpan.Zero ? TimeSpan.Zero : time > _duration ? _duration : time;
}
