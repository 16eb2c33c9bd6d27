/*
 * The four sides of a box, with Top first at zero.
 */
namespace OblaRo.Spatial;

public enum Side
{
    Top    = 0,
    Bottom = 1,
    Left   = 2,
    Right  = 3,
}
