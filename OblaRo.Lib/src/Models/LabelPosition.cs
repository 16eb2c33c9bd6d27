/*
 * Where a label sits: top or bottom, then left, center or right.
 */
namespace OblaRo.Models;

public enum LabelPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}
