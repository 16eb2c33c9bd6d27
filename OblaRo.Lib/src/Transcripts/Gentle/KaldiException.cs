/*
 * Carries a worker error text, exposed raw in Error and prefixed in Message.
 */
using System;

namespace OblaRo.Transcripts.Gentle;

public class KaldiException : Exception
{
    public KaldiException(string kaldiError) : base($"Worker error: {kaldiError}")
    {
        Error = kaldiError;
    }
    public string Error { get; }
}
