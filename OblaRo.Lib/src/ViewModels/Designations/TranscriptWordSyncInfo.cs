/*
 * Classifies one transcript word for auto-sync. The constructor trims the text and derives flags
 * for all-caps, punctuation-only and being wrapped in parentheses or brackets. IsInaudible
 * combines these with the externally set speaker and stenographer-note flags, and the line sync
 * code uses it to skip such words in its fallbacks. MatchedWord and MatchScore are set from
 * outside once the word is aligned.
 */
using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations;

public class TranscriptWordSyncInfo
{
    public TranscriptWordSyncInfo(TranscriptLineAutoSyncInfo lineInfo, string text)
    {
        LineInfo = lineInfo;

        Text     = text.Trim();
        // The text must have more than one character and start with A to Z, so single letters such
        // as "I" never count as all-caps; this check runs on the untrimmed text.
        IsAllCaps = text.Length > 1
                    && text[0] >= 'A' && text[0] <= 'Z'
                    && text.IsUppercase();
        IsPunctuation = text.All(c => char.IsLetterOrDigit(c) is false);

        LeftParenthesisIndex = Text.IndexOf('(');
        RightParenthesisIndex = Text.IndexOf(')');

        var startIn = this.LeftParenthesisIndex == 0;
        var endIn   = this.RightParenthesisIndex == this.Text.Length-1;

        // A word is parenthesised when it starts with "(" and either ends with ")" or has no ")",
        // or when it ends with ")" and has no "(". "(inaudible)", "(laughter" and "sir)" qualify;
        // "f(x)" does not. Brackets below follow the same rule.
        this.IsInParentheses = (startIn && (endIn || this.HasRightParenthesis is false))
                               || (endIn && (startIn || this.HasLeftParenthesis is false));

        LeftBracketIndex = Text.IndexOf('[');
        RightBracketIndex = Text.IndexOf(']');

        var startInBrackets = this.LeftBracketIndex == 0;
        var endInBrackets   = this.RightBracketIndex == this.Text.Length-1;

        this.IsInBrackets = (startInBrackets && (endInBrackets || this.HasRightBracket is false))
                            || (endInBrackets && (startInBrackets || this.HasLeftBracket is false));
    }

    public override string ToString()
    {
        return $"{{{Line.PageLine} {Text} ({MatchScore:P0})}}";
    }

    public bool IsInaudible => IsPunctuation || IsInParentheses || IsInBrackets || IsSpeaker || IsStenographerNote;

    public bool IsAllCaps                { get; }
    public bool IsPunctuation            { get; }
    public bool IsSpeaker                { get; set; }
    public bool IsStenographerNote       { get; set; }
    public bool IsInParentheses          { get; set; }
    public int  LeftParenthesisIndex     { get; }
    public int  RightParenthesisIndex    { get; }
    public bool HasLeftParenthesis       => LeftParenthesisIndex >= 0;
    public bool HasRightParenthesis      => RightParenthesisIndex >= 0;
    public bool IsInBrackets             { get; set; }
    public int  LeftBracketIndex         { get; }
    public int  RightBracketIndex        { get; }
    public bool HasLeftBracket           => LeftBracketIndex >= 0;
    public bool HasRightBracket          => RightBracketIndex >= 0;

    public ITranscriptLineViewModel Line   => LineInfo.Line;
    public TranscriptLineAutoSyncInfo                LineInfo { get; }
    public string                                    Text     { get; }
    public TranscribedWord?                          MatchedWord { get; set; }

    public float MatchScore { get; set; }
}
