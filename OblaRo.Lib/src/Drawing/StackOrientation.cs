namespace OblaRo.Drawing;

/// <summary>
/// The direction in which stacked drawings follow each other: Vertical stacks them top to
/// bottom, Horizontal side by side.
/// </summary>
public enum StackOrientation
{
    Vertical,
    Horizontal
}
