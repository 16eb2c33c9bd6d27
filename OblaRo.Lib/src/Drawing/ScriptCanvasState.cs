/*
 * Extends the drawing snapshot with a script canvas's scene index and position, its active media
 * element, and text visibility. It also converts the media, text and video container layouts to
 * data objects. All values are read once in the constructor.
 */
using System;

namespace OblaRo.Drawing
{
  using OblaRo.Collections;
  using OblaRo.Data;
  using OblaRo.Drawing.Animation;
  using OblaRo.Drawing.Effects;

  public class ScriptCanvasState : DrawingState
  {
    public ScriptCanvasState(ScriptCanvas drawing) :
      base(drawing)
    {
      // A canvas with no current scene is recorded as scene index 0.
      SceneIndex = drawing.CurrentScene?.Index ?? 0;
      ScenePosition = drawing.SceneTimeline.Position;
      ActiveMediaElement = drawing.Elements.GetActiveElement(drawing.MediaElementContainer);

      MediaLayout = drawing.MediaElementContainer.Layout.ToDataObject();
      TextLayout = drawing.TextElementContainer.Layout.ToDataObject();
      VideoLayout = drawing.VideoElementContainer.Layout.ToDataObject();
      IsTextVisible = drawing.TextElementContainer.IsVisible;
    }

    public int SceneIndex { get; }
    public TimeSpan ScenePosition { get; }

    public ScriptElement ActiveMediaElement { get; }

    public IDataObject MediaLayout { get; }
    public IDataObject TextLayout { get; }
    public IDataObject VideoLayout { get; }

    public bool IsTextVisible { get; }

    /// <summary>
    /// The cast holds because the only constructor accepts a ScriptCanvas.
    /// </summary>
    public new ScriptCanvas Drawing => (ScriptCanvas)base.Drawing;
  }
}
