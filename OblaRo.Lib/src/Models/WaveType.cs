namespace OblaRo.Models;

/// <summary>
/// How a waveform visualisation is drawn: as a filled area, or as a line, which takes no fill.
/// </summary>
public enum WaveType
{
    Filled,
    Line,
}
