/*
 * Eight annotation kinds numbered 0 to 7, starting from AnnObjectEllipse.
 */
namespace OblaRo.Utils;

public enum AnnotationNames
{
    AnnObjectEllipse = 0,
    AnnObjectFreehand,
    AnnObjectLine,
    AnnObjectPolygon,
    AnnObjectPolyline,
    AnnObjectHilite,
    AnnObjectPointer,
    AnnObjectRect
}
