namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// A lexicon read from the recognizer's word list; words are compared as written (the list holds
/// them in lower case).
/// </summary>
public class Lexicon : HashSet<string>, ILexicon
{
    public Lexicon() : base(StringComparer.Ordinal)
    {
    }
}
