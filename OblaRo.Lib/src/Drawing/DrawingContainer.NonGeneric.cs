/*
 * A container drawing whose shape defaults to a rectangle and is refitted to the layout bounds
 * when a canvas is bound or those bounds change. While AutoGenerateMask is true, each shape change
 * also becomes the mask. Its foreground bounds are the union of the children's foreground bounds
 * in this container's coordinates, clipped to the mask bounds.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;
using System.Linq;
using OblaRo.Services;
using OblaRo.Collections;

namespace OblaRo.Drawing
{
  public class DrawingContainer : CanvasDrawing<FilledStyle>, IDrawingContainer
  {
    private bool _autoGenerateMask = true;
    public DrawingContainer(ICanvasContext canvasContext) :
      base(canvasContext)
    {
      Initialize();
    }

    public DrawingContainer(FilledStyle style, ICanvasContext canvasContext) :
      base(style, canvasContext)
    {
      Initialize();
    }

    protected DrawingContainer(Shape shape) :
      base(shape)
    {
      Initialize();
    }

    protected DrawingContainer()
    {
      Initialize();
    }

    public bool AutoGenerateMask
    {
      get => _autoGenerateMask;
      set => Notifier.SetProperty(ref _autoGenerateMask, value);
    }

    private void Initialize()
    {
      // Keeps any shape the base constructor already set.
      if (Shape == null)
        Shape = new Rectangle();
    }

    public override Extent GetForegroundBounds()
    {
      // Returns an empty extent when there is no canvas context or when no child has non-empty
      // bounds.
      if (CanvasContext == null)
        return default;

      // Each child's bounds are moved into this container's space through its ToParent transform
      // before they are combined.
      var foreBounds = Children.Select(c =>
        c.GetForegroundBounds().Transform(c.Transforms.ToParent))
        .Where(b => !b.IsEmpty).ToReadOnly();

      if (foreBounds.Count == 0)
        return default;

      var fore0 = foreBounds[0];
      var left = fore0.Left;
      var top = fore0.Top;
      var right = fore0.Right;
      var bottom = fore0.Bottom;

      foreach (var f in foreBounds.Skip(1))
      {
        if (f.IsEmpty)
          continue;
        left = Math.Min(f.Left, left);
        top = Math.Min(f.Top, top);
        right = Math.Max(f.Right, right);
        bottom = Math.Max(f.Bottom, bottom);
      }

      // Example: children spanning 0,0–10,10 and 5,5–20,20 give a union of 0,0–20,20. A mask of
      // 2,2–8,8 clips that to Extent(2, 2, 6, 6).
      var maskBounds = Mask?.Bounds ?? default;
      if (!maskBounds.IsEmpty)
      {
        left = Math.Max(left, maskBounds.Left);
        top = Math.Max(top, maskBounds.Top);
        right = Math.Min(right, maskBounds.Right);
        bottom = Math.Min(bottom, maskBounds.Bottom);
      }

      return new Extent(left, top, right - left, bottom - top);
    }

    public override bool ResetShape()
    {
      // Falls back to a new rectangle when no shape exists. Shape is assigned only when the bounds
      // are non-empty and the shape fits them.
      var shape = Shape ?? new Rectangle();
      var b = Transforms.LayoutBounds;
      if (b.IsEmpty || !shape.FitWithinBounds(b, false))
        return false;

      Shape = shape;
      return true;
    }

    protected override void BindCanvas(Canvas canvas)
    {
      base.BindCanvas(canvas);
      ResetShape();
    }

    protected override void OnTransformChanged(LayoutTransformChanges changes)
    {
      // Refits only when the layout bounds changed, and does so before the base handles the
      // change.
      if (changes.DidLayoutBoundsChange)
        ResetShape();

      base.OnTransformChanged(changes);
    }

    protected override void OnShapeChanging()
    {
      // The mask is set from the shape before the base processes the shape change.
      if (AutoGenerateMask)
        Mask = Shape;
      base.OnShapeChanging();
    }
  }
}
