/*
 * Drives one property of a target from keyframes. The keyframe list, built for the property, gives
 * the value for a timeline position, and Apply writes it through the property's SetValue. Apply
 * runs on each position change and also when a new target is set, so a new target takes the
 * current position's value at once. The struct overloads box their value with Boxed.Box before the
 * keyframe is made.
 */
using System;
using OblaRo.Collections;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// Animates the property <typeparamref name="TProperty"/> of its target: whenever the timeline
/// position or the target changes, the property is set to the keyframes' value at the timeline
/// position.
/// </summary>
public class PropertyAnimation<TProperty, TTarget, TValue> : Animation, IPropertyAnimation<TTarget, TValue>
    where TProperty : AnimatablePropertyBase<TTarget, TValue>
    where TTarget : class
    where TValue : class
{
    private TTarget _target;

    public PropertyAnimation(TProperty property)
    {
        Guard.IsNotNull(property, nameof(property));

        Property = property;
        KeyFrames = new AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue>(property);
    }

    public TProperty Property { get; }

    /// <summary>
    /// The interface sees the property as its base type, while the public Property keeps the
    /// concrete TProperty for callers of this class.
    /// </summary>
    AnimatablePropertyBase<TTarget, TValue> IPropertyAnimation<TTarget, TValue>.Property => Property;

    public AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue> KeyFrames { get; }

    public TTarget Target
    {
        get => _target;
        set
        {
            // When Notifier.SetProperty reports no change, the method returns early, so nothing is
            // applied again and no change is raised.
            if (!Notifier.SetProperty(ref _target, value, out _, true))
                return;

            // The value is applied before the change is raised, so listeners to Target find the
            // property already set for the current position.
            Apply(Timeline.Position);
            OnPropertyChanged(nameof(Target));
        }
    }

    public bool TryGetInterpolatedValue(TimeSpan position, out TValue value)
    {
        return KeyFrames.TryGetInterpolatedValue(position, out value);
    }

    public AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame(TValue value, TimeSpan position, EasingFunction easing = null)
    {
        return new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, value, position) { Easing = easing };
    }

    public AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame<T>(T value, TimeSpan position, EasingFunction easing = null) where T : struct
    {
        return CreateKeyFrame(Box(value), position, easing);
    }

    public void AddKeyFrame(TValue value, TimeSpan position, EasingFunction easing = null)
    {
        KeyFrames.Add(CreateKeyFrame(value, position, easing));
    }

    public void AddKeyFrame<T>(T value, TimeSpan position, EasingFunction easing = null) where T : struct
    {
        KeyFrames.Add(CreateKeyFrame(value, position, easing));
    }

    protected override void OnPositionChanged(TimeSpan position)
    {
        Apply(position);
    }

    /// <summary>
    /// Sets the target's property to the value at <paramref name="position"/>; without a target
    /// or keyframes nothing is set.
    /// </summary>
    private void Apply(TimeSpan position)
    {
        var target = Target;
        if (target == null)
            return;

        // A null value is skipped as well as a failed lookup, so the target's property is never
        // set to null from here.
        if (TryGetInterpolatedValue(position, out var value) && value != null)
            Property.SetValue(target, value);
    }

    private static TValue Box<T>(T value) where T : struct
    {
        // The boxed result must itself be a TValue for a keyframe to hold it; a type that boxes to
        // anything else throws instead.
        if (Boxed.Box(value) is TValue boxed)
            return boxed;

        throw new InvalidOperationException($"{typeof(T).Name} values cannot be boxed as {typeof(TValue).Name}.");
    }
}
