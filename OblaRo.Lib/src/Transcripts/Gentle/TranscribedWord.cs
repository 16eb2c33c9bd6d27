namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// A word of an alignment: the transcript's text (for a word only decoded, the decoded text), where
/// it stands in the transcript text and where it was heard in the audio. The recognizer fills
/// TranscriptText and TranscriptTimeRange; the aligner adds the match level and the offsets.
/// </summary>
public sealed class TranscribedWord
{
    /// <summary>
    /// Two decodings of one word (from overlapping windows) begin within this many seconds.
    /// </summary>
    private const double CorrespondingBeginToleranceSeconds = 0.1;

    public TranscribedWord()
    {
    }

    public TranscribedWord(
        TranscriptionMatchLevel matchLevel,
        int? transcriptStartOffset,
        int? transcriptEndOffset,
        string transcriptText,
        string? decodedText,
        List<TranscribedPhone>? phones,
        TimeRange? transcriptTimeRange,
        float? confidenceScore)
    {
        MatchLevel = matchLevel;
        StartOffset = transcriptStartOffset;
        EndOffset = transcriptEndOffset;
        TranscriptText = transcriptText;
        DecodedText = decodedText;
        Phones = phones ?? [];
        TranscriptTimeRange = transcriptTimeRange;
        ConfidenceScore = confidenceScore;
    }

    /// <summary>
    /// Moves the word by the given time in the audio and, when given, by a number of characters in
    /// the transcript text. The word itself changes; it is returned for chaining.
    /// </summary>
    public TranscribedWord Shift(TimeSpan time, int? offset = null)
    {
        if (TranscriptTimeRange is { IsEmpty: false } range)
            TranscriptTimeRange = range.Offset(time);

        if (offset is { } o)
        {
            StartOffset += o;
            EndOffset += o;
        }

        return this;
    }

    /// <summary>
    /// True when the other word is the same word heard at the same moment, as when two overlapping
    /// windows both decode it. Words without a time never correspond.
    /// </summary>
    public bool Corresponds(TranscribedWord? other)
    {
        if (other is null || TranscriptTimeRange is not { IsEmpty: false } a || other.TranscriptTimeRange is not { IsEmpty: false } b)
            return false;

        return string.Equals(TranscriptText, other.TranscriptText, StringComparison.OrdinalIgnoreCase)
            && Math.Abs((a.Begin - b.Begin).TotalSeconds) < CorrespondingBeginToleranceSeconds;
    }

    /// <summary>
    /// Counts the vowel groups of the word's letters: "make" gives 1 (a final silent e after a
    /// consonant does not count), "table" 2, "agree" 2. A word with no letters gives 0, any other at
    /// least 1.
    /// </summary>
    public static int EstimateSyllableCount(string? word)
    {
        if (string.IsNullOrEmpty(word))
            return 0;

        var lower = word!.ToLowerInvariant();
        var count = 0;
        var letters = 0;
        var inVowelGroup = false;

        foreach (var c in lower)
        {
            if (!char.IsLetter(c))
            {
                inVowelGroup = false;
                continue;
            }

            letters++;
            var isVowel = IsVowel(c);
            if (isVowel && !inVowelGroup)
                count++;
            inVowelGroup = isVowel;
        }

        if (letters == 0)
            return 0;

        if (count > 1 && lower.Length > 2 && lower[^1] == 'e' && !IsVowel(lower[^2]) && !lower.EndsWith("le", StringComparison.Ordinal))
            count--;

        return Math.Max(1, count);
    }

    private static bool IsVowel(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';

    public override string ToString() => $"[{MatchLevel}] {TranscriptText} {TranscriptTimeRange}";

    public TranscriptionMatchLevel MatchLevel { get; set; }

    /// <summary>
    /// True for a transcript word the audio alignment did not find.
    /// </summary>
    public bool NotFoundInAudio => MatchLevel == TranscriptionMatchLevel.FoundInTranscriptOnly;

    /// <summary>
    /// True for a word found both in the transcript and in the audio.
    /// </summary>
    public bool Success => MatchLevel == TranscriptionMatchLevel.FoundInTranscriptAndAudio;

    /// <summary>
    /// The word's character offsets in the transcript text, [start, end).
    /// </summary>
    public int? StartOffset { get; private set; }

    public int? EndOffset { get; private set; }

    public string TranscriptText { get; init; } = string.Empty;

    /// <summary>
    /// The word the recognizer heard where the transcript word was found.
    /// </summary>
    public string? DecodedText { get; init; }

    public List<TranscribedPhone> Phones { get; init; } = [];

    /// <summary>
    /// Where the word was heard in the audio; null for a word not found in the audio.
    /// </summary>
    public TimeRange? TranscriptTimeRange { get; set; }

    public float? ConfidenceScore { get; init; }
}
