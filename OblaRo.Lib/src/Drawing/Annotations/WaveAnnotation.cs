namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Rectangular waveform visualisation with a filled style, placed by the highlight tool.
/// </summary>
public class WaveAnnotation : RectangleAnnotationBase<WaveAnnotation, FilledStyle>
{
}
