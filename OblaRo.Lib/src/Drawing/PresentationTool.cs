/*
 * Lists the drawing, marking and view tools, starting with None, which as the first member takes
 * the underlying value 0.
 */
namespace OblaRo.Drawing;

public enum PresentationTool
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
}
