/*
 * Captures a drawing together with its children array at creation time. Create builds a
 * ScriptCanvasState instead when the drawing is a script canvas.
 */
using OblaRo.Collections;
using OblaRo.Drawing;

namespace OblaRo.Drawing
{
  public class DrawingState
  {
    protected DrawingState(CanvasDrawing drawing)
    {
      Drawing = drawing;
      Children = drawing.Children.ReadOnly;
    }

    public static DrawingState Create(CanvasDrawing d)
    {
      if (d is Animation.ScriptCanvas s)
        return new ScriptCanvasState(s);

      return new DrawingState(d);
    }

    public IReadOnlyArray<CanvasDrawing> Children { get; }
    public CanvasDrawing Drawing { get; }
  }
}
