namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// The words the recognizer knows; transcript words outside it are aligned as unknown words.
/// </summary>
public interface ILexicon : ISet<string>
{
}
