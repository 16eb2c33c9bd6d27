/*
 * Animatable property whose reads and writes go through getter and setter delegates given at
 * construction, so a member can be animated without a dedicated subclass. The two-argument
 * constructor blends with DefaultInterpolator.
 */
using System;

namespace OblaRo.Drawing.Animation;

public class DelegatedAnimatableProperty<TTarget, TValue> : AnimatablePropertyBase<TTarget, TValue>
	where TTarget : class
	where TValue : class
{
	private readonly Func<TTarget, TValue> _getter;
	private readonly Action<TTarget, TValue> _setter;

	public DelegatedAnimatableProperty(Func<TTarget, TValue> getter, Action<TTarget, TValue> setter)
		: this(getter, setter, DefaultInterpolator)
	{
	}

	public DelegatedAnimatableProperty(
		Func<TTarget, TValue> getter,
		Action<TTarget, TValue> setter,
		Func<TValue, TValue, float, TValue> interpolator
	) : base(interpolator)
	{
		_getter = getter;
		_setter = setter;
	}


	public override void SetValue(TTarget instance, TValue value) => _setter(instance, value);

	public override TValue GetValue(TTarget instance) => _getter(instance);
}
