namespace OblaRo.Drawing;

/// <summary>
/// The coordinate space whose whole units an extent is snapped to (see
/// <see cref="CanvasDrawing.AlignExtent"/>).
/// </summary>
public enum CoordinateSpaceRounding
{
    None,
    LocalPoints,
    MediaPoints,
    ParentPoints,
    MediaResolution,
    CanvasPoints,
    CanvasResolution,
    CanvasResolutionWithoutQualityEnhancement
}
