namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Rectangular graph visualisation with a filled style, placed by the highlight tool.
/// </summary>
public class GraphAnnotation : RectangleAnnotationBase<GraphAnnotation, FilledStyle>
{
}
