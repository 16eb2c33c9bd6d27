/*
 * Two angle units; Degrees, at zero, is the default value.
 */
namespace OblaRo.Spatial;

public enum AngleUnits
{
    Degrees  = 0,
    Radians  = 1,
}
