using System.Globalization;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// How a <see cref="Tolerance"/> reads its value.
/// </summary>
public enum ToleranceMode
{
    /// <summary>
    /// No tolerance: values must be exactly equal.
    /// </summary>
    None,

    /// <summary>
    /// Values may differ by at most the tolerance value.
    /// </summary>
    AbsoluteDifference,

    /// <summary>
    /// Values may differ by at most the tolerance value as a fraction of the larger magnitude, so
    /// 0.1 lets 100 and 91 match.
    /// </summary>
    PercentDifference
}

/// <summary>
/// The allowed difference when comparing floating point values for equivalence.
/// </summary>
public readonly struct Tolerance : IEquatable<Tolerance>
{
    /// <summary>
    /// The offset of <see cref="DefaultOffset"/>; aspect ratios beyond 1,000,000:1 fall below it.
    /// </summary>
    public const float DefaultOffsetValue = 1e-6f;

    /// <summary>
    /// Exact comparison; default(Tolerance) is the same.
    /// </summary>
    public static Tolerance None { get; } = default;

    public static Tolerance DefaultOffset { get; } = Offset(DefaultOffsetValue);

    private Tolerance(ToleranceMode mode, float value)
    {
        if (float.IsNaN(value) || value < 0f)
            throw new ArgumentOutOfRangeException(nameof(value), "Tolerance must be a non-negative number.");

        Mode = mode;
        Value = value;
    }

    public ToleranceMode Mode { get; }

    public float Value { get; }

    /// <summary>
    /// A tolerance that lets values differ by at most <paramref name="offset"/>.
    /// </summary>
    public static Tolerance Offset(float offset = DefaultOffsetValue) => new(ToleranceMode.AbsoluteDifference, offset);

    /// <summary>
    /// A tolerance given as a fraction, 0.9 for 90 percent.
    /// </summary>
    public static Tolerance Percent(float fraction) => new(ToleranceMode.PercentDifference, fraction);

    /// <summary>
    /// Determines whether <paramref name="a"/> and <paramref name="b"/> are equal within this
    /// tolerance. NaN is never within tolerance; equal infinities are.
    /// </summary>
    public bool AreWithinTolerance(float a, float b)
    {
        if (a == b)
            return true;

        if (float.IsNaN(a) || float.IsNaN(b) || float.IsInfinity(a) || float.IsInfinity(b))
            return false;

        var difference = Math.Abs((double)a - b);
        return Mode switch
        {
            ToleranceMode.AbsoluteDifference => difference <= Value,
            ToleranceMode.PercentDifference => difference <= Value * Math.Max(Math.Abs((double)a), Math.Abs((double)b)),
            _ => false
        };
    }

    /// <inheritdoc cref="AreWithinTolerance(float, float)"/>
    public bool AreWithinTolerance(double a, double b)
    {
        if (a == b)
            return true;

        if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b))
            return false;

        var difference = Math.Abs(a - b);
        return Mode switch
        {
            ToleranceMode.AbsoluteDifference => difference <= Value,
            ToleranceMode.PercentDifference => difference <= Value * Math.Max(Math.Abs(a), Math.Abs(b)),
            _ => false
        };
    }

    /// <summary>
    /// Written as "None", "Offset 0.001" or "Percent 0.9", which <see cref="TryParse"/> reads back.
    /// </summary>
    public override string ToString()
    {
        return Mode switch
        {
            ToleranceMode.AbsoluteDifference => "Offset " + Value.ToStringInvariant("0.#########"),
            ToleranceMode.PercentDifference => "Percent " + Value.ToStringInvariant("0.#########"),
            _ => nameof(None)
        };
    }

    /// <summary>
    /// Attempts to parse the text written by <see cref="ToString"/>; a bare number reads as an offset.
    /// </summary>
    /// <param name="tolerance">The string to parse.</param>
    /// <param name="parsed">When this method returns, if the conversion succeeded, contains tolerance as its parsed representation.</param>
    /// <returns>true if the string was converted successfully; otherwise, false.</returns>
    public static bool TryParse(string? tolerance, out Tolerance parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(tolerance))
            return false;

        var parts = tolerance!.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && string.Equals(parts[0], nameof(None), StringComparison.OrdinalIgnoreCase))
            return true;

        var mode = ToleranceMode.AbsoluteDifference;
        var number = parts[0];
        if (parts.Length == 2)
        {
            if (string.Equals(parts[0], nameof(Offset), StringComparison.OrdinalIgnoreCase))
                mode = ToleranceMode.AbsoluteDifference;
            else if (string.Equals(parts[0], nameof(Percent), StringComparison.OrdinalIgnoreCase))
                mode = ToleranceMode.PercentDifference;
            else
                return false;
            number = parts[1];
        }
        else if (parts.Length != 1)
        {
            return false;
        }

        if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || float.IsNaN(value) || value < 0f)
            return false;

        parsed = new Tolerance(mode, value);
        return true;
    }

    public bool Equals(Tolerance other) => Mode == other.Mode && Value.Equals(other.Value);

    public override bool Equals(object? obj) => obj is Tolerance other && Equals(other);

    public override int GetHashCode() => ((int)Mode * 397) ^ Value.GetHashCode();

    public static bool operator ==(Tolerance left, Tolerance right) => left.Equals(right);

    public static bool operator !=(Tolerance left, Tolerance right) => !left.Equals(right);
}
