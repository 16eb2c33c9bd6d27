/*
 * Immutable integer fraction: the constructor rejects a zero denominator and fixes a float
 * quotient plus near-zero and near-one flags. TryParse builds one from text such as "3 / 4" using
 * the invariant culture.
 */
using System.Globalization;
using OblaRo.Extensions;

namespace OblaRo;
// ReSharper disable CompareOfFloatsByEqualityOperator

public readonly struct FractionI
{
  /// <summary>
  /// The denominator is stored as an offset from 1, so default(FractionI) yields 0/1.
  /// </summary>
  private const int _denominatorOrigin = 1;
  private readonly int _denominatorOffset;
  
  public FractionI(int numerator, int denominator)
  {
    if (denominator == 0)
    {
      Guard.Throw(new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be non-zero."));
    }

    Numerator = numerator;
    _denominatorOffset = denominator - _denominatorOrigin;

    // Casting to float first avoids integer division, so 1/4 gives 0.25 rather than 0.
    Quotient = (float)Numerator / denominator;
    IsUnity = Math.Abs(Quotient - 1f) < 0.0001f;
    IsZero = Math.Abs(Quotient) < 0.0001f;
  }


  public override bool Equals(object? obj)
    => obj is FractionI fpt ? fpt.Numerator == Numerator && fpt.Denominator == Denominator : false;

  public override int GetHashCode()
    => Numerator.GetHashCode() * Denominator.GetHashCode();

  public override string ToString()
    => Numerator.ToStringInvariant() + "/" + Denominator.ToStringInvariant();

  public static bool operator ==(FractionI x, FractionI y)
    => x.Equals(y);

  public static bool operator !=(FractionI x, FractionI y)
    => !x.Equals(y);


  public static bool TryParse(string? str, out FractionI value)
  {
    value = default;

    var split = str?.Split('/');

    // Null input, or any count of slashes other than one, fails here.
    if (split?.Length != 2)
    {
      return false;
    }

    // The trimmed halves must parse as integers and the denominator must be non-zero, so "3/0"
    // returns false instead of throwing.
    if (int.TryParse(split[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numerator) && int.TryParse(split[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int denominator) && denominator != 0)
    {
      value = new(numerator, denominator);
      return true;
    }
    else
    {
      return false;
    }
  }


  public bool IsZero { get; }
  public bool IsUnity { get; }
  public int Numerator { get; }
  public int Denominator => _denominatorOffset + _denominatorOrigin;
  public float Quotient { get; }
}
