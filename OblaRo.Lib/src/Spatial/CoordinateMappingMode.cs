/*
 * Two mapping modes; NormalizedToBounds is zero and so the default.
 */
namespace OblaRo.Spatial;

public enum CoordinateMappingMode
{
    NormalizedToBounds = 0,
    Absolute           = 1,
}
