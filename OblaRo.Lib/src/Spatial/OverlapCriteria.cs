/*
 * Four overlap tests numbered 0 to 3, with None as the default.
 */
namespace OblaRo.Spatial;

public enum OverlapCriteria
{
    None = 0,
    CompletelyInside = 1,
    TouchingBounds = 2,
    Any = 3
}
