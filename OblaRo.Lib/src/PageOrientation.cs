namespace OblaRo;

/// <summary>
/// The orientation of a printed page.
/// </summary>
public enum PageOrientation
{
    Portrait = 0,
    Landscape = 1,
}
