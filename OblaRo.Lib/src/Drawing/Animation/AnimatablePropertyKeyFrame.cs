/*
 * Key frames that hand interpolation to a property, and a list that builds such key frames from a
 * value and a position. The list stores the property, and every key frame added through Add(value,
 * position) shares it. A key frame's eased percent goes through Property.InterpolateValue, so the
 * property's interpolator decides how the values blend.
 */
using System;

namespace OblaRo.Drawing.Animation;

public class AnimatablePropertyKeyFrameList<TKeyFrame, TTarget, TValue> : KeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TValue>
	where TKeyFrame : AnimatablePropertyKeyFrame<TTarget, TValue>
	where TTarget : class
	where TValue : class
{
	public AnimatablePropertyKeyFrameList(AnimatablePropertyBase<TTarget, TValue> property)
	{
		Property = property;
	}

	public void Add(TValue value, TimeSpan position, EasingFunction easing = default)
	{
		Add(new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, value, position) { Easing = easing });
	}

	public AnimatablePropertyBase<TTarget, TValue> Property { get; }
}

public class AnimatablePropertyKeyFrame<TTarget, TValue> : KeyFrame<TValue>
	where TTarget : class
	where TValue : class
{
	public AnimatablePropertyKeyFrame(AnimatablePropertyBase<TTarget, TValue> property, TValue value, TimeSpan? position = null)
		: base(value, position)
	{
		Property = property;
	}


	/// <summary>
	/// Easing is not a constructor argument, so it is set in the initializer; without it a clone
	/// would lose its easing.
	/// </summary>
	public override KeyFrame<TValue> Clone() => new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, Value, Position) { Easing = Easing };

	protected override TValue InterpolateValue(TValue initial, TValue final, float easedPercent)
	{
		return Property.InterpolateValue(initial, final, easedPercent);
	}

	public AnimatablePropertyBase<TTarget, TValue> Property { get; }
}
