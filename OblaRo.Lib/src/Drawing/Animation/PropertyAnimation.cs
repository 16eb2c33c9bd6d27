/*
 * Builds a property animation over an animatable property and returns it through its interface.
 */
namespace OblaRo.Drawing.Animation; 

public static class PropertyAnimation
{
    public static IPropertyAnimation<TTarget, TValue> Create<TTarget, TValue>(
        AnimatablePropertyBase<TTarget, TValue> property) where TTarget : class where TValue : class
    {
        return new PropertyAnimation<AnimatablePropertyBase<TTarget, TValue>, TTarget, TValue>(property);
    }
}
