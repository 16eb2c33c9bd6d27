namespace OblaRo.Drawing;

/// <summary>
/// How the media container divides its area between panes.
/// </summary>
public enum SplitScreenMode
{
    NotSplit,
    SplitHorizontal,
    SplitVertical
}
