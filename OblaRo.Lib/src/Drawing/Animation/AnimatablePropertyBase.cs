/*
 * Base for a property that reads, writes and blends one value of a target object.
 * SetInterpolatedValue computes the blended value through InterpolateValue and writes it with the
 * subclass's SetValue.
 */
using System;

namespace OblaRo.Drawing.Animation;

public abstract partial class AnimatablePropertyBase<TTarget, TValue>
	where TTarget : class
	where TValue : class
{
	private readonly Func<TValue, TValue, float, TValue> _interpolator;

	protected AnimatablePropertyBase()
		: this(DefaultInterpolator)
	{ }

	protected AnimatablePropertyBase(Func<TValue, TValue, float, TValue> interpolator)
	{
		_interpolator = interpolator;
	}


	public void SetInterpolatedValue(TTarget instance, TValue initial, TValue final, float percent)
	{
		SetValue(instance, InterpolateValue(initial, final, percent));
	}


	public abstract void SetValue(TTarget instance, TValue value);

	public virtual TValue InterpolateValue(TValue initial, TValue final, float percent)
	{
		// A null interpolator passed to the second constructor is replaced by DefaultInterpolator
		// on each call instead of throwing.
		return (_interpolator ?? DefaultInterpolator)(initial, final, percent);
	}

	public abstract TValue GetValue(TTarget instance);
}
