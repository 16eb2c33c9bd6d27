/*
 * Adds scale, scale origin and translate members to the general matrix contract, with its own
 * Apply, Clone and copy contracts.
 */
namespace OblaRo.Spatial;

public interface IScaleTranslateMatrix : ITransformationMatrix,
    ICopyable<ScaleTranslateMatrix>, ICanCopyTo<ScaleTranslateMatrix>, ICanClone<ScaleTranslateMatrix>
{
    ScaleTranslateMatrix Apply(IScaleTranslateMatrix other);
    ScaleTranslateMatrix Clone(bool deepCopy = false);
    Vector Scale  { get; }
    Point ScaleOrigin  { get; }
    Vector Translate  { get; }
    /// <summary>
    /// The new modifier hides the base Inverse, so through this interface the inverse is typed
    /// IScaleTranslateMatrix.
    /// </summary>
    new IScaleTranslateMatrix Inverse  { get; }
}
