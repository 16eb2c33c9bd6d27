using System;
using ITimelineTarget = OblaRo.Graphics.Animation.ITimelineTarget;
using IAnimation = OblaRo.Graphics.Animation.IAnimation;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// Animates one property of a target through keyframes: as its timeline moves, the property is
/// set to the value interpolated at the timeline's position.
/// </summary>
public interface IPropertyAnimation<TTarget, TValue> : IAnimation, ITimelineTarget
    where TTarget : class
    where TValue : class
{
    /// <summary>
    /// The object whose property is animated; null leaves nothing to animate.
    /// </summary>
    TTarget Target { get; set; }

    AnimatablePropertyBase<TTarget, TValue> Property { get; }

    AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue> KeyFrames { get; }

    bool TryGetInterpolatedValue(TimeSpan position, out TValue value);

    AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame(TValue value, TimeSpan position, EasingFunction easing = null);

    /// <summary>
    /// Creates a keyframe for a property whose values are boxed <typeparamref name="T"/>.
    /// </summary>
    AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame<T>(T value, TimeSpan position, EasingFunction easing = null) where T : struct;

    void AddKeyFrame(TValue value, TimeSpan position, EasingFunction easing = null);

    void AddKeyFrame<T>(T value, TimeSpan position, EasingFunction easing = null) where T : struct;
}
