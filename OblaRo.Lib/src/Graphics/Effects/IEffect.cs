namespace OblaRo.Graphics.Effects;

/// <summary>
/// A visual effect applied to an object on a canvas.
/// </summary>
public interface IEffect : ITransformable
{
}
