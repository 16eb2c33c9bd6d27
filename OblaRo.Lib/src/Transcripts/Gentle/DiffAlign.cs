namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Aligns the words a recognizer heard with the words of the transcript by diffing the two word
/// sequences: words in both become found in transcript and audio (with the transcript's text and
/// offsets and the heard time), transcript words missing from the audio become found in the
/// transcript only, and heard words missing from the transcript become found in the audio only.
/// The result follows the transcript's order.
/// </summary>
public static class DiffAlign
{
    public static List<TranscribedWord> Align(IReadOnlyList<TranscribedWord> words, Metasentence metasentence, Action<float>? progress = null)
    {
        var hypothesis = words.Select(w => Metasentence.KaldiNormalize(w.TranscriptText, metasentence.Vocab)).ToList();
        var reference = metasentence.GetKaldiSequence();
        var display = metasentence.GetDisplaySequence();
        var offsets = metasentence.GetTextOffsets();

        var blocks = GetMatchingBlocks(hypothesis, reference);
        progress?.Invoke(0.5f);

        var output = new List<TranscribedWord>(Math.Max(words.Count, reference.Count));
        var h = 0;
        var r = 0;

        void AddHeardOnly(int end)
        {
            for (; h < end; h++)
            {
                var heard = words[h];
                output.Add(new TranscribedWord(TranscriptionMatchLevel.FoundInAudioOnly, null, null,
                    heard.TranscriptText, heard.TranscriptText, heard.Phones, heard.TranscriptTimeRange, heard.ConfidenceScore));
            }
        }

        void AddTranscriptOnly(int end)
        {
            for (; r < end; r++)
            {
                output.Add(new TranscribedWord(TranscriptionMatchLevel.FoundInTranscriptOnly, offsets[r].Start, offsets[r].End,
                    display[r], null, null, null, null));
            }
        }

        foreach (var (hBegin, rBegin, length) in blocks)
        {
            AddHeardOnly(hBegin);
            AddTranscriptOnly(rBegin);

            for (var k = 0; k < length; k++, h++, r++)
            {
                var heard = words[h];
                output.Add(new TranscribedWord(TranscriptionMatchLevel.FoundInTranscriptAndAudio, offsets[r].Start, offsets[r].End,
                    display[r], heard.TranscriptText, heard.Phones, heard.TranscriptTimeRange, heard.ConfidenceScore));
            }

            progress?.Invoke(0.5f + 0.5f * r / Math.Max(1, reference.Count));
        }

        AddHeardOnly(words.Count);
        AddTranscriptOnly(reference.Count);

        progress?.Invoke(1f);
        return output;
    }

    /// <summary>
    /// The runs the two sequences share, in order, found by taking the longest common run and then
    /// doing the same on each side of it.
    /// </summary>
    private static List<(int A, int B, int Length)> GetMatchingBlocks(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var positionsInB = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var j = 0; j < b.Count; j++)
        {
            if (!positionsInB.TryGetValue(b[j], out var list))
                positionsInB[b[j]] = list = [];
            list.Add(j);
        }

        var blocks = new List<(int A, int B, int Length)>();
        var pending = new Stack<(int ALo, int AHi, int BLo, int BHi)>();
        pending.Push((0, a.Count, 0, b.Count));

        while (pending.Count > 0)
        {
            var (aLo, aHi, bLo, bHi) = pending.Pop();
            var (i, j, k) = FindLongestMatch(a, positionsInB, aLo, aHi, bLo, bHi);
            if (k == 0)
                continue;

            blocks.Add((i, j, k));
            if (aLo < i && bLo < j)
                pending.Push((aLo, i, bLo, j));
            if (i + k < aHi && j + k < bHi)
                pending.Push((i + k, aHi, j + k, bHi));
        }

        blocks.Sort((x, y) => x.A.CompareTo(y.A));
        return blocks;
    }

    /// <summary>
    /// The longest run a[i..i+k) == b[j..j+k) within the given bounds; of equally long runs the one
    /// starting earliest in a, then in b.
    /// </summary>
    private static (int I, int J, int K) FindLongestMatch(IReadOnlyList<string> a, Dictionary<string, List<int>> positionsInB,
        int aLo, int aHi, int bLo, int bHi)
    {
        var bestI = aLo;
        var bestJ = bLo;
        var bestK = 0;

        // Length of the run ending at (i - 1, j) for the previous row.
        var runEndingAt = new Dictionary<int, int>();

        for (var i = aLo; i < aHi; i++)
        {
            var next = new Dictionary<int, int>();
            if (positionsInB.TryGetValue(a[i], out var positions))
            {
                foreach (var j in positions)
                {
                    if (j < bLo)
                        continue;
                    if (j >= bHi)
                        break;

                    var k = (runEndingAt.TryGetValue(j - 1, out var previous) ? previous : 0) + 1;
                    next[j] = k;
                    if (k > bestK)
                    {
                        bestI = i - k + 1;
                        bestJ = j - k + 1;
                        bestK = k;
                    }
                }
            }

            runEndingAt = next;
        }

        return (bestI, bestJ, bestK);
    }
}
