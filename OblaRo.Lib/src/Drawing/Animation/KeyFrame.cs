using OblaRo.Extensions;
namespace OblaRo.Drawing.Animation;

/// <summary>
/// Represents a value with time positioning for animation purposes.
/// </summary>
/// <typeparam name="TValue">The type of the value</typeparam>
public class KeyFrame<TValue> : KeyFrame
{
	private TValue _value;

	public KeyFrame(TValue value, TimeSpan? position = null)
	{
		_value = value;
		Position = position ?? TimeSpan.Zero;
	}

	/// <summary>
	/// Positions must match. Values use the equivalence check when one exists, and plain Equals
	/// otherwise.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not KeyFrame<TValue> value) return false;

		if (Position.IsEquivalent(value.Position) is false) return false;

		if (Value.TryCheckEquivalence(value.Value, out bool vValuesAreEquivalent))
		{
			return vValuesAreEquivalent;
		}

		return object.Equals(this.Value, value.Value);
	}

	/// <summary>
	/// The clone copies value, position and easing.
	/// </summary>
	public virtual KeyFrame<TValue> Clone()
	{
		return new KeyFrame<TValue>(Value, Position)
		{
			Easing = Easing
		};
	}

	/// <summary>
	/// Gets the current value in this timeline segment
	/// </summary>
	/// <param name="time">Current time on timeline</param>
	/// <param name="next">Next timeline segment</param>
	public TValue GetCurrentValue(TimeSpan time, KeyFrame<TValue>? next)
	{
		// The last frame holds its value.
		if (next is null) return Value;

		// Frames at the same position, or out of order, jump straight to the next value.
		if (next.Position - Position <= TimeSpan.Zero) return next.Value;

		// For example, with frames at 2s and 6s and time 3s, the percentage is 1/4 = 0.25.
		double deltaSeconds = (time - this.Position).TotalSeconds;
		double totalDeltaSeconds = (next.Position - Position).TotalSeconds;

		// The easing belongs to the next frame. Without one, the value steps at that frame.
		var easingFunction = next.Easing ?? OblaRo.Drawing.Animation.Easing.None;

		float easedPercentage = easingFunction.Invoke((float)(deltaSeconds / totalDeltaSeconds));
		Guard.IsNotNanOrInfinity(easedPercentage);

		return InterpolateValue(Value, next.Value, easedPercentage);
	}

	protected virtual TValue InterpolateValue(TValue initial, TValue final, float easedPercentage)
	{
		// The default interpolation is a step. Subclasses override it to blend values.
		if (easedPercentage < 1) return initial;

		return final;
	}

	public TValue Value {
		get => _value;
		set {
			SetProperty(ref _value, value);
		}
	}
}
