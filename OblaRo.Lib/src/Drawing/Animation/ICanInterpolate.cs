namespace OblaRo.Drawing.Animation;

/// <summary>
/// A value that can be blended with another value of its type, for keyframe animation.
/// </summary>
public interface ICanInterpolate<T>
{
    /// <summary>
    /// The value <paramref name="percent"/> of the way from this value (0) to
    /// <paramref name="final"/> (1).
    /// </summary>
    T Interpolate(float percent, T final);
}
