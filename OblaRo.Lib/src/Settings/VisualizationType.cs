namespace OblaRo.Settings;

/// <summary>
/// What the highlight tool places: a plain highlight, a waveform or a graph.
/// </summary>
public enum VisualizationType
{
    Standard,
    Wave,
    GraphX,
}
