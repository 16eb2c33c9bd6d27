namespace OblaRo.Drawing;

/// <summary>
/// A drawing whose role is to hold other drawings.
/// </summary>
public interface IDrawingContainer : ICanvasDrawing<FilledStyle>
{
    bool AutoGenerateMask { get; set; }
}
