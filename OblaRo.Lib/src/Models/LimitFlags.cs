/*
 * Two combinable bits: StartTuned is 1, StopTuned is 2, both together give 3.
 */
namespace OblaRo.Models;

[Flags]
public enum LimitFlags
{
    StartTuned = 1 << 0,
    StopTuned = 1 << 1,
}
