/*
 * Makes CloneEmpty return a new instance of the concrete container type TSelf, created through its
 * parameterless constructor.
 */
using System;
using OblaRo.Services;

namespace OblaRo.Drawing
{
  public abstract class DrawingContainer<TSelf> : DrawingContainer
    where TSelf : DrawingContainer<TSelf>, new()
  {
    protected DrawingContainer()
    { }

    protected DrawingContainer(OblaRo.Spatial.Shape shape) :
      base(shape)
    { }

    protected DrawingContainer(ICanvasContext canvasContext) :
      base(canvasContext)
    { }

    public override CanvasDrawing CloneEmpty()
    {
      return Activator.CreateInstance<TSelf>();
    }
  }
}
