using System;

namespace OblaRo.Drawing;

/// <summary>
/// The parts of a drawing that respond to hit testing.
/// </summary>
[Flags]
public enum HittablePart
{
    None = 0,
    Fill = 1,
    Stroke = 2,
    Outline = 4,
    Markup = 8,
    Mask = 16,
    Handle = 32
}
