using System.Text.RegularExpressions;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// Finds the words of transcript lines that can be heard in the recording. Lines nobody speaks
/// (headings such as APPEARANCES or DIRECT EXAMINATION, parentheticals, the swearing-in, the
/// stipulations block, speaker captions on their own, punctuation, running page headers) get no
/// words; speaker captions and parentheticals are taken off the lines that are spoken.
/// </summary>
internal static class TranscriptAudibleText
{
    private static readonly Regex QaPrefix = TranscriptRegex.BeginsWithQaPrefix();
    private static readonly Regex SpeakerPrefix = TranscriptRegex.BeginsWithSpeakerIdentifier();
    private static readonly Regex SpeakerOnly = TranscriptRegex.IsSpeakerIdentifierOnly();
    private static readonly Regex PunctuationOnly = TranscriptRegex.IsPunctuationOnly();
    private static readonly Regex AllCapsNoPunctuation = TranscriptRegex.IsAllCapsNoPunctuation();
    private static readonly Regex TooManyInaudibleCharacters = TranscriptRegex.HasTooManyConsecutiveInaudibleCharacters();
    private static readonly Regex InaudiblePunctuation = TranscriptRegex.HasInaudiblePunctuation();
    private static readonly Regex SwearingIn = TranscriptRegex.IsSwearingIn();
    private static readonly Regex Stipulations = TranscriptRegex.HasStipulations();

    /// <summary>
    /// Headings and notes that are written into a transcript but not spoken.
    /// </summary>
    private static readonly Regex[] UnspokenLines =
    [
        TranscriptRegex.BeginsWithInaudibleAppearances(),
        TranscriptRegex.BeginsWithInaudibleExamination(),
        TranscriptRegex.BeginsWithInaudibleProceedings(),
        TranscriptRegex.BeginsWithInaudibleExhibits(),
        TranscriptRegex.BeginsWithInaudibleErrata(),
        TranscriptRegex.BeginsWithInaudibleRecessTaken(),
        TranscriptRegex.BeginsWithInaudibleWitnessExcused(),
        TranscriptRegex.BeginsWithInaudibleDepoConcluded(),
        TranscriptRegex.BeginsWithQuestionsBy(),
        TranscriptRegex.IsInaudibleFurtherDeponentSaithNot(),
    ];

    /// <summary>
    /// The heard words of every line (none for a line that is not spoken).
    /// </summary>
    public static IReadOnlyDictionary<ITranscriptLineViewModel, IReadOnlyList<string>> GetWordsByLine(
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        IForcedAlignerSettings settings)
    {
        var wordsByLine = new Dictionary<ITranscriptLineViewModel, IReadOnlyList<string>>();
        var swearingInFound = false;
        var stipulationsFound = false;
        // How many lines each all-caps first word begins, to find running headers.
        var headerWords = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var index = 0; index < allLines.Count; index++)
        {
            if (TryFindMultiLineParenthetical(index, allLines, settings.MaxParentheticalLineCount, out var last)
                || !swearingInFound && (swearingInFound = TryFindSwearingIn(index, allLines, settings.MaxSwearingInLineCount, out last))
                || !stipulationsFound && (stipulationsFound = TryFindStipulations(index, allLines, settings.MaxStipulationsLineCount, out last)))
            {
                for (var i = index; i <= last; i++)
                    wordsByLine[allLines[i]] = [];
                index = last;
                continue;
            }

            var words = GetWords(allLines[index].Item.Text);
            if (words.Count > 0 && IsUppercase(words[0]))
                headerWords[words[0]] = headerWords.TryGetValue(words[0], out var count) ? count + 1 : 1;

            wordsByLine[allLines[index]] = words;
        }

        // An all-caps word beginning more lines than the setting allows is a running header.
        var headerThreshold = allLines.Count * settings.IgnoreAllCapsPrefixOccuringOnLinePercent;
        var headers = new HashSet<string>(headerWords.Where(kv => kv.Value > headerThreshold).Select(kv => kv.Key), StringComparer.Ordinal);
        foreach (var line in allLines)
        {
            if (wordsByLine[line] is { Count: > 0 } words && headers.Contains(words[0]))
                wordsByLine[line] = words.Skip(1).ToList();
        }

        // A first line of a page repeated on too many pages is a running header too.
        var pages = allLines.Select(l => l.Item.PageLine.Page).Distinct().Count();
        if (pages >= settings.IgnoreFirstLineMinPageCount)
        {
            var firstLines = allLines.Where(l => l.Item.PageLine.Line == 1).ToList();
            var threshold = firstLines.Count * settings.IgnoreFirstLineOccurringOnPagePercent;
            foreach (var repeated in firstLines.GroupBy(l => string.Join(" ", wordsByLine[l])).Where(g => g.Key.Length > 0 && g.Count() >= threshold))
            {
                foreach (var line in repeated)
                    wordsByLine[line] = [];
            }
        }

        return wordsByLine;
    }

    /// <summary>
    /// The spoken words of one line's text: without a Q/A prefix, a speaker caption or
    /// parenthetical/bracketed notes, split at spaces and punctuation (apostrophes stay in words),
    /// keeping letters and digits.
    /// </summary>
    public static IReadOnlyList<string> GetWords(string? text)
    {
        if (!TryGetAudibleText(text, out var audible))
            return [];

        var chars = audible.Select(c => char.IsWhiteSpace(c) || char.IsPunctuation(c) && c != '\'' && c != '\u2019' ? ' ' : c)
                           .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '\u2019')
                           .ToArray();

        return new string(chars).Split([' '], StringSplitOptions.RemoveEmptyEntries)
                                .Where(w => w.Any(char.IsLetterOrDigit))
                                .ToList();
    }

    private static bool TryGetAudibleText(string? text, out string audible)
    {
        audible = string.Empty;
        var statement = text?.Trim();
        if (string.IsNullOrEmpty(statement) || statement![0] == ')')
            return false;

        if (UnspokenLines.Any(r => r.IsMatch(statement)))
            return false;

        if (QaPrefix.IsMatch(statement))
            statement = statement.Substring(2).Trim();

        statement = RemoveEnclosed(statement, '(', ')');
        statement = RemoveEnclosed(statement, '[', ']').Trim();

        if (statement.Length == 0
            || AllCapsNoPunctuation.IsMatch(statement)
            || TooManyInaudibleCharacters.IsMatch(statement)
            || InaudiblePunctuation.IsMatch(statement)
            || SpeakerOnly.IsMatch(statement))
            return false;

        if (SpeakerPrefix.IsMatch(statement))
            statement = statement.Substring(statement.IndexOf(':') + 1).Trim();

        if (statement.Length == 0 || PunctuationOnly.IsMatch(statement))
            return false;

        audible = statement;
        return true;
    }

    /// <summary>
    /// Takes out what a balanced pair of the given marks encloses, marks included.
    /// </summary>
    private static string RemoveEnclosed(string statement, char open, char close)
    {
        var opens = statement.Count(c => c == open);
        if (opens == 0 || opens != statement.Count(c => c == close))
            return statement;

        var first = statement.IndexOf(open);
        var last = statement.LastIndexOf(close);
        return first < last ? statement.Remove(first, last - first + 1) : statement;
    }

    private static bool IsUppercase(string word) => word.Any(char.IsLetter) && !word.Any(char.IsLower);

    /// <summary>
    /// A parenthetical that opens on this line and closes, alone at a line's end, within the
    /// given number of lines.
    /// </summary>
    private static bool TryFindMultiLineParenthetical(int index, IReadOnlyList<ITranscriptLineViewModel> lines, int maxLineCount, out int last)
    {
        last = -1;
        var text = lines[index].Item.Text?.Trim() ?? string.Empty;
        if (!text.StartsWith("(", StringComparison.Ordinal))
            return false;

        var opens = text.Count(c => c == '(');
        var closes = text.Count(c => c == ')');
        if (opens <= closes)
            return false;

        var end = Math.Min(index + maxLineCount, lines.Count - 1);
        for (var i = index + 1; i <= end; i++)
        {
            var next = lines[i].Item.Text?.Trim('.', ':', ';', ' ') ?? string.Empty;
            opens += next.Count(c => c == '(');
            closes += next.Count(c => c == ')');
            if (opens != closes)
                continue;

            if (!next.EndsWith(")", StringComparison.Ordinal))
                return false;

            last = i;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The witness's swearing-in, on this line alone or on it and the lines after it (at most the
    /// given number), and not already matched from a later line.
    /// </summary>
    private static bool TryFindSwearingIn(int index, IReadOnlyList<ITranscriptLineViewModel> lines, int maxLineCount, out int last)
    {
        last = -1;
        var statement = lines[index].Item.Text?.Trim();
        if (string.IsNullOrWhiteSpace(statement))
            return false;

        if (SwearingIn.IsMatch(statement))
        {
            last = index;
            return true;
        }

        var end = Math.Min(index + maxLineCount, lines.Count - 1);
        for (var i = index + 1; i <= end && last < 0; i++)
        {
            var next = lines[i].Item.Text?.Trim();
            if (string.IsNullOrWhiteSpace(next))
                continue;

            statement += " " + next;
            if (SwearingIn.IsMatch(statement))
                last = i;
        }

        if (last < 0)
            return false;

        // When the text from a later line on matches by itself, the swearing-in starts there.
        var tail = string.Empty;
        for (var i = last; i > index; i--)
        {
            var line = lines[i].Item.Text?.Trim();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            tail = (line + " " + tail).Trim();
            if (SwearingIn.IsMatch(tail))
            {
                last = -1;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A stipulations block: a line of punctuation, a line naming the stipulations right after it,
    /// and the same punctuation line closing it within the given number of lines.
    /// </summary>
    private static bool TryFindStipulations(int index, IReadOnlyList<ITranscriptLineViewModel> lines, int maxLineCount, out int last)
    {
        last = -1;
        var opener = lines[index].Item.Text?.Trim();
        if (string.IsNullOrWhiteSpace(opener) || !PunctuationOnly.IsMatch(opener))
            return false;

        var named = false;
        var end = Math.Min(index + maxLineCount, lines.Count - 1);
        for (var i = index + 1; i <= end; i++)
        {
            var text = lines[i].Item.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                continue;

            if (!named)
            {
                if (!Stipulations.IsMatch(text))
                    return false;
                named = true;
            }

            if (text == opener)
            {
                last = i;
                return true;
            }
        }

        return false;
    }
}
