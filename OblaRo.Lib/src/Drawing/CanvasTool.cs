namespace OblaRo.Drawing;

/// <summary>
/// The tools of the presentation canvas: those that draw annotations, and those that select, zoom
/// and pan.
/// </summary>
public enum CanvasTool
{
    None,
    Arrow,
    Callout,
    CropZoom,
    Ellipse,
    FilledEllipse,
    FilledPolygon,
    FilledRectangle,
    Highlight,
    Invert,
    Freehand,
    Line,
    Obscure,
    Focus,
    Select,
    Polyline,
    Rectangle,
    Redact,
    Pan,
    Stamp,
    Text,
    Zoom,
    ExhibitSticker,
    // The canvas control's tools: placement (the annotation and zoom tools on a press), click,
    // freehand drawing and polygons, the waveform and graph visualisations, scrolling and countdown
    // text, pane splits and timeline panning. Added after the others, so stored values keep their
    // numbers.
    Placement,
    Click,
    Draw,
    Polygon,
    WaveformX,
    GraphX,
    ScrollingText,
    CountdownText,
    Split,
    TimelinePan,
}

public static class CanvasToolExtensions
{
    /// <summary>
    /// True for the tools that draw an annotation; false for None, Select, Zoom, CropZoom and Pan.
    /// </summary>
    public static bool IsAnnotationTool(this CanvasTool tool) => tool switch
    {
        CanvasTool.Arrow or CanvasTool.Callout or CanvasTool.Ellipse or CanvasTool.FilledEllipse or
        CanvasTool.FilledPolygon or CanvasTool.FilledRectangle or CanvasTool.Highlight or CanvasTool.Invert or
        CanvasTool.Freehand or CanvasTool.Line or CanvasTool.Obscure or CanvasTool.Focus or CanvasTool.Polyline or
        CanvasTool.Rectangle or CanvasTool.Redact or CanvasTool.Stamp or CanvasTool.Text or CanvasTool.ExhibitSticker or
        CanvasTool.Draw or CanvasTool.Polygon or CanvasTool.WaveformX or CanvasTool.GraphX => true,
        _ => false
    };

    /// <summary>
    /// True for the tools whose press places a visualisation (a highlight, waveform or graph) on
    /// the drawing under it.
    /// </summary>
    public static bool IsVisualizationCreationTool(this CanvasTool tool) =>
        tool is CanvasTool.Highlight or CanvasTool.WaveformX or CanvasTool.GraphX;

    /// <summary>
    /// True for the tools whose annotations take the tool's color (see
    /// CanvasToolSettings.ActiveToolColor).
    /// </summary>
    public static bool HasColor(this CanvasTool tool) => tool switch
    {
        CanvasTool.Freehand or CanvasTool.Line or CanvasTool.Arrow or CanvasTool.Highlight or CanvasTool.Rectangle or
        CanvasTool.FilledRectangle or CanvasTool.Ellipse or CanvasTool.FilledEllipse or CanvasTool.Polyline or
        CanvasTool.FilledPolygon or CanvasTool.Text or CanvasTool.ExhibitSticker or CanvasTool.Stamp or CanvasTool.Redact => true,
        _ => false
    };

    /// <summary>
    /// True for the tools that work on document pages: every tool but None.
    /// </summary>
    public static bool IsImageTool(this CanvasTool tool) => tool != CanvasTool.None;

    /// <summary>
    /// True for the tools that work on audio/video: every tool but None and those whose
    /// annotations a video takes none of (callout and highlight, see
    /// AudiovisualDrawing.CanHaveAnnotation).
    /// </summary>
    public static bool IsVideoTool(this CanvasTool tool) => tool switch
    {
        CanvasTool.None or CanvasTool.Callout or CanvasTool.Highlight => false,
        _ => true
    };
}
