namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// One phone of a decoded word, as the worker reports it, with its length in seconds.
/// </summary>
public sealed class TranscribedPhone
{
    public string Phone { get; init; } = string.Empty;

    public double Duration { get; init; }

    public override string ToString() => $"{Phone} ({Duration:0.###}s)";
}
