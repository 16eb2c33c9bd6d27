/*
 * Carries one transcribed word to handlers together with the transcription progress, both fixed at
 * construction.
 */
using OblaRo.Models;

namespace OblaRo.Services;

public class TranscribedWordEventArgs : EventArgs
{
    public TranscribedWordEventArgs(TranscribedWord word, float percentComplete)
    {
        Word = word;
        PercentComplete = percentComplete;
    }

    public TranscribedWord Word { get; }
    public float PercentComplete { get; }
}
