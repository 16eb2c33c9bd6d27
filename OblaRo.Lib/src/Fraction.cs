/*
 * Immutable float fraction: the constructor rejects a zero denominator and fixes the quotient and
 * the near-zero and near-one flags. Equality compares numerator and denominator exactly, so 1/2
 * and 2/4 are unequal despite equal quotients.
 */
using OblaRo.Extensions;

namespace OblaRo;
// ReSharper disable CompareOfFloatsByEqualityOperator

public readonly struct Fraction
{
  /// <summary>
  /// Storing the denominator minus 1 lets default(Fraction) read back as 0/1 instead of 0/0.
  /// </summary>
  private const float _denominatorOrigin = 1f;
  private readonly float _denominatorOffset;
  
  public Fraction(float numerator, float denominator)
  {
    if (denominator == 0f)
    {
      Guard.Throw(new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be non-zero."));
    }

    Numerator = numerator;
    _denominatorOffset = denominator - _denominatorOrigin;

    Quotient = Numerator / denominator;
    // With the 0.0001 tolerance, a quotient of 0.99995 counts as unity and one of 0.00005 counts
    // as zero.
    IsUnity = Math.Abs(Quotient - 1f) < 0.0001f;
    IsZero = Math.Abs(Quotient) < 0.0001f;
  }


  public override bool Equals(object? obj)
    => obj is Fraction fpt ? fpt.Numerator == Numerator && fpt.Denominator == Denominator : false;

  public override int GetHashCode()
    => Numerator.GetHashCode() * Denominator.GetHashCode();

  public override string ToString()
    => Numerator.ToStringInvariant() + "/" + Denominator.ToStringInvariant();

  public static bool operator ==(Fraction x, Fraction y)
    => x.Equals(y);

  public static bool operator !=(Fraction x, Fraction y)
    => !x.Equals(y);
  
  public bool IsZero { get; }
  public bool IsUnity { get; }
  public float Numerator { get; }
  public float Denominator => _denominatorOffset + _denominatorOrigin;
  public float Quotient { get; }
}
