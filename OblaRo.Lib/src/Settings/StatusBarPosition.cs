/*
 * Six explicitly numbered positions; the center ones take 4 and 5, after the four corners.
 */
namespace OblaRo.Settings;

public enum StatusBarPosition
{
    TopLeft      = 0,
    TopRight     = 1,
    BottomRight  = 2,
    BottomLeft   = 3,
    TopCenter    = 4,
    BottomCenter = 5,
}
