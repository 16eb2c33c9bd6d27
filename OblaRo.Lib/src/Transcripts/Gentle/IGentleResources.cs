/*
 * Kaldi resource paths plus a lexicon.
 */
namespace OblaRo.Transcripts.Gentle;

public interface IGentleResources : IKaldiResources
{
    ILexicon Lexicon { get; }
}
