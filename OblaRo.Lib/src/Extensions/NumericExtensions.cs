using System;
using System.Globalization;

namespace OblaRo.Extensions
{
  /// <summary>
  /// Comparisons of numbers within a <see cref="Tolerance"/>, and invariant-culture conversions.
  /// </summary>
  public static class NumericExtensions
  {
    /// <summary>
    /// The tolerance of the comparisons that take none: 10^-6.
    /// </summary>
    public static Tolerance DefaultTolerance => Tolerance.DefaultOffset;

    /// <summary>
    /// Time spans compare in seconds; without a tolerance they may differ by a millisecond.
    /// </summary>
    public static Tolerance DefaultTimeTolerance { get; } = Tolerance.Offset(0.001f);

    public static bool IsEquivalent(this float value, float other) => value.IsEquivalent(other, DefaultTolerance);

    public static bool IsEquivalent(this float value, float other, Tolerance tolerance) => tolerance.AreWithinTolerance(value, other);

    public static bool IsEquivalent(this double value, double other) => value.IsEquivalent(other, DefaultTolerance);

    public static bool IsEquivalent(this double value, double other, Tolerance tolerance) => tolerance.AreWithinTolerance(value, other);

    /// <summary>
    /// False when there is no other value to compare with.
    /// </summary>
    public static bool IsEquivalent(this double value, double? other, Tolerance tolerance) => other.HasValue && value.IsEquivalent(other.Value, tolerance);

    public static bool IsEquivalent(this int value, int other) => value == other;

    public static bool IsEquivalent(this int value, int other, Tolerance tolerance) => tolerance.AreWithinTolerance((double)value, other);

    public static bool IsEquivalent(this TimeSpan value, TimeSpan other) => value.IsEquivalent(other, DefaultTimeTolerance);

    /// <summary>
    /// False when there is no other value to compare with.
    /// </summary>
    public static bool IsEquivalent(this TimeSpan value, TimeSpan? other) => other.HasValue && value.IsEquivalent(other.Value);

    public static bool IsEquivalent(this TimeSpan value, TimeSpan other, Tolerance tolerance) =>
      tolerance.AreWithinTolerance(value.TotalSeconds, other.TotalSeconds);

    public static bool IsEquivalentToZero(this float value) => value.IsEquivalent(0f);

    public static bool IsEquivalentToZero(this float value, Tolerance tolerance) => value.IsEquivalent(0f, tolerance);

    public static bool IsEquivalentToZero(this double value) => value.IsEquivalent(0d);

    public static bool IsEquivalentToZero(this double value, Tolerance tolerance) => value.IsEquivalent(0d, tolerance);

    /// <summary>
    /// True when <paramref name="value"/> is below <paramref name="other"/> or equivalent to it.
    /// </summary>
    public static bool IsLessThanOrEquivalent(this float value, float other) => value.IsLessThanOrEquivalent(other, DefaultTolerance);

    public static bool IsLessThanOrEquivalent(this float value, float other, Tolerance tolerance) =>
      value < other || value.IsEquivalent(other, tolerance);

    public static bool IsGreaterThanOrEquivalent(this float value, float other) => value.IsGreaterThanOrEquivalent(other, DefaultTolerance);

    public static bool IsGreaterThanOrEquivalent(this float value, float other, Tolerance tolerance) =>
      value > other || value.IsEquivalent(other, tolerance);

    /// <summary>
    /// True when <paramref name="value"/> is below <paramref name="other"/> by more than the tolerance.
    /// </summary>
    public static bool IsLessThanAndNotEquivalent(this float value, float other) => value.IsLessThanAndNotEquivalent(other, DefaultTolerance);

    public static bool IsLessThanAndNotEquivalent(this float value, float other, Tolerance tolerance) =>
      value < other && !value.IsEquivalent(other, tolerance);

    public static bool IsGreaterThanAndNotEquivalent(this float value, float other) => value.IsGreaterThanAndNotEquivalent(other, DefaultTolerance);

    public static bool IsGreaterThanAndNotEquivalent(this float value, float other, Tolerance tolerance) =>
      value > other && !value.IsEquivalent(other, tolerance);

    public static bool IsNanOrInfinity(this float value) => float.IsNaN(value) || float.IsInfinity(value);

    public static bool IsNanOrInfinity(this double value) => double.IsNaN(value) || double.IsInfinity(value);

    /// <summary>
    /// Rounds to the nearest whole number, halves away from zero, so 45.6 gives 46 and 2.5 gives 3.
    /// </summary>
    public static int ToInt32(this float value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <inheritdoc cref="ToInt32(float)"/>
    public static int ToInt32(this double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps the value between <paramref name="min"/> and <paramref name="max"/>, both included.
    /// </summary>
    public static float Constrain(this float value, float min, float max)
    {
      if (value < min) return min;
      if (value > max) return max;
      return value;
    }

    /// <inheritdoc cref="Constrain(float, float, float)"/>
    public static double Constrain(this double value, double min, double max)
    {
      if (value < min) return min;
      if (value > max) return max;
      return value;
    }

    /// <summary>
    /// True when the value lies from <paramref name="min"/> to <paramref name="max"/>, both
    /// included; an inverted pair is always false, as for integers.
    /// </summary>
    public static bool IsBetween(this float value, float min, float max) => min <= max && value >= min && value <= max;

    /// <summary>
    /// As <see cref="IsBetween(float, float, float)"/>, with a value within the tolerance of a
    /// bound counting as inside.
    /// </summary>
    public static bool IsBetween(this float value, float min, float max, Tolerance tolerance) =>
        min <= max && value.IsGreaterThanOrEquivalent(min, tolerance) && value.IsLessThanOrEquivalent(max, tolerance);

    /// <summary>
    /// Rounds to the given number of decimal places, halves away from zero.
    /// </summary>
    public static float Round(this float value, int decimals) => (float)Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    public static float Abs(this float value) => Math.Abs(value);

    public static double Abs(this double value) => Math.Abs(value);

    public static float Floor(this float value) => (float)Math.Floor(value);

    public static bool IsNonZero(this int value) => value != 0;

    /// <summary>
    /// Keeps the value between zero and <paramref name="max"/>; NaN gives zero.
    /// </summary>
    public static float ConstrainNonNegative(this float value, float max = float.MaxValue) =>
      float.IsNaN(value) ? 0f : Math.Min(Math.Max(value, 0f), max);

    /// <inheritdoc cref="ConstrainNonNegative(float, float)"/>
    public static double ConstrainNonNegative(this double value, double max = double.MaxValue) =>
      double.IsNaN(value) ? 0d : Math.Min(Math.Max(value, 0d), max);

    public static string ToStringInvariant(this float value) => value.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this float value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this double value) => value.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this int value) => value.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this int value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The middle value of the sorted values; with an even count, the mean of the two middle ones.
    /// </summary>
    public static float Median(this IEnumerable<float> values) => values.Percentile(0.5f);

    /// <summary>
    /// The value below which the given fraction of the values lies, interpolated between the two
    /// nearest sorted values: Percentile(0.1f) of 1..11 is 2. An empty sequence gives 0.
    /// </summary>
    public static float Percentile(this IEnumerable<float> values, float fraction)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0)
            return 0f;

        var position = fraction.Constrain(0f, 1f) * (sorted.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }
  }
}
