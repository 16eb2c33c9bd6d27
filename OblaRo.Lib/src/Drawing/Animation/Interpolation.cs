using OblaRo.Spatial;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// The interpolation used by animatable properties that bring none of their own: values that can
/// interpolate themselves do so (also when held as a base type, as layouts are), boxed numbers
/// and extents blend linearly, and any other value steps to the final value at the end.
/// </summary>
public static class Interpolation
{
    public static TValue Interpolate<TValue>(TValue initial, TValue final, float percent)
    {
        if (initial is ICanInterpolate<TValue> interpolatable && final is not null)
            return interpolatable.Interpolate(percent, final);

        // A value held as its base type (a Layout) that interpolates as its own type.
        if (initial is not null && final is not null && initial.GetType() == final.GetType()
            && typeof(ICanInterpolate<>).MakeGenericType(initial.GetType()) is var canInterpolate
            && canInterpolate.IsInstanceOfType(initial))
        {
            return (TValue)canInterpolate.GetMethod(nameof(ICanInterpolate<TValue>.Interpolate))!.Invoke(initial, new object[] { percent, final })!;
        }

        if (initial is IBoxed<float> f0 && final is IBoxed<float> f1)
            return (TValue)(object)Boxed.Box(Lerp(f0.Value, f1.Value, percent));

        if (initial is IBoxed<Extent> e0 && final is IBoxed<Extent> e1)
        {
            var a = e0.Value;
            var b = e1.Value;
            return (TValue)(object)Boxed.Box(new Extent(
                Lerp(a.X, b.X, percent),
                Lerp(a.Y, b.Y, percent),
                Lerp(a.Width, b.Width, percent),
                Lerp(a.Height, b.Height, percent)));
        }

        return percent < 1 ? initial : final;
    }

    private static float Lerp(float a, float b, float percent) => a + ((b - a) * percent);
}

public abstract partial class AnimatablePropertyBase<TTarget, TValue>
{
    protected static TValue DefaultInterpolator(TValue initial, TValue final, float percent)
        => Interpolation.Interpolate(initial, final, percent);
}

public partial class AnimatableProperty<TTarget, TValue>
{
    protected static TValue DefaultInterpolator(TValue initial, TValue final, float percent)
        => Interpolation.Interpolate(initial, final, percent);
}
