namespace OblaRo.Drawing;

/// <summary>
/// The stamps offered by the stamp tool, drawn in a 24 by 24 box.
/// </summary>
public static class Stamps
{
    public static Stamp Check { get; } = new("M 2 13 L 9 20 L 22 5 L 20 3 L 9 16 L 4 11 Z");

    public static Stamp X { get; } = new("M 4 2 L 12 10 L 20 2 L 22 4 L 14 12 L 22 20 L 20 22 L 12 14 L 4 22 L 2 20 L 10 12 L 2 4 Z");
}
