using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Defines the ability of an object to be transformed
/// </summary>
/// <typeparam name="T">The type of the copy</typeparam>
public interface ICanTransform<out T>
{
    /// <summary>
    /// Create a copy of the object transformed
    /// </summary>
    /// <param name="matrix">The matrix to transform with</param>
    T Transform(ITransform matrix);
}

/// <summary>
/// Implemented by objects that expose a scale and translate mapping to screen coordinates.
/// </summary>
public interface ICanTransformToScreen
{
    IScaleTranslateMatrix TransformToScreen { get; }
}
