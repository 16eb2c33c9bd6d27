/*
 * Normalizes an angle to degrees in [0, 360) once, at construction, and stores it with the
 * matching radians. Equality, ordering and hashing all work on the stored radians, so angles a
 * whole turn apart are equal. Looser matching goes through IsEquivalent, which applies a tolerance
 * to radians. Every arithmetic operator computes in radians and passes the result back through the
 * constructor, so each result is wrapped again.
 */
using System;
using System.Collections.Generic;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    public readonly struct Angle : IEquatable<Angle>, IEquivalence, IComparable, IComparable<Angle>
    {
        public Angle(float angle, AngleUnits units = AngleUnits.Degrees)
        {
            Guard.IsNotNanOrInfinity(angle);
            var deg = units == AngleUnits.Degrees
                ? angle
                : (float)(angle * 180.0 / Math.PI);
            // Wrapping first drops whole turns, then adds or removes at most one more turn;
            // -30 becomes 330 and 725 becomes 5.
            deg %= 360.0f;
            while (deg < 0)
            {
                deg += 360.0f;
            }

            // Adding 360 to a tiny negative float can round to exactly 360; for example, -0.00001
            // + 360 gives 360 in float. This loop brings such values back to 0.
            while (deg >= 360.0)
            {
                deg -= 360.0f;
            }

            Degrees = deg;
            // Radians come from the wrapped degrees, so they fall in [0, 2π); 90 degrees gives
            // about 1.5708.
            Radians = (float)(deg * Math.PI / 180.0);
        }

        public override int GetHashCode()
        {
            return Radians.GetHashCode();
        }

        public int CompareTo(Angle other)
        {
            // Ordering follows the wrapped value, so new Angle(-10), stored as 350, sorts after
            // new Angle(10).
            return Comparer<float>.Default.Compare(Radians, other.Radians);
        }

        public override string ToString()
        {
            return $"{Degrees:N3}";
        }

        public bool Equals(Angle other)
        {
            // This is exact float equality on radians, unlike IsEquivalent; 30 and 390 degrees are
            // equal because both are stored as 30.
            return CompareTo(other) == 0;
        }

        public int CompareTo(object obj)
        {
            if (!(obj is Angle other))
            {
                // Any object that is not an Angle, null included, makes this instance compare as
                // greater.
                return 1;
            }

            return CompareTo(other);
        }

        public static int Compare(Angle left, Angle right)
        {
            return left.CompareTo(right);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Angle other))
            {
                return false;
            }

            return Equals(other);
        }

        bool IEquivalence.IsEquivalent(object other)
        {
            return (other is Angle o) && IsEquivalent(o);
        }

        bool IEquivalence.IsEquivalent(object other, Tolerance tolerance)
        {
            return other is Angle o && IsEquivalent(o, tolerance);
        }

        public bool IsEquivalent(Angle other)
        {
            // The default tolerance of 0.01 is applied to radians, so it is roughly 0.57 degrees.
            return IsEquivalent(other, Tolerance.Offset(0.01f));
        }

        public bool IsEquivalent(Angle other, Tolerance tolerance)
        {
            return Radians.IsEquivalent(other.Radians, tolerance);
        }

        public bool IsTransposed
        {
            // Checks the bands 45–135 and 225–315 degrees, which are the angles nearer 90 or 270
            // than 0 or 180. Whether the band edges count depends on IsBetween.
            get { return Degrees.IsBetween(45, 135) || Degrees.IsBetween(225, 315); }
        }

        public bool IsRotated
        {
            // A full turn wraps to 0 degrees, so new Angle(360) reports no rotation.
            get { return !Degrees.IsEquivalentToZero(); }
        }

        public static bool TryParse(String s, out Angle value)
        {
            // float.TryParse without a culture argument reads with the current culture. The number
            // is taken as degrees and wrapped, so "400" gives 40; on failure value is default,
            // with zero degrees and radians.
            if (!float.TryParse(s, out var result))
            {
                value = default;
                return false;
            }

            value = new Angle(result, AngleUnits.Degrees);
            return true;
        }

        public static bool operator ==(Angle left, Angle right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Angle left, Angle right)
        {
            return !(left == right);
        }

        public static bool operator <(Angle left, Angle right)
        {
            return Compare(left, right) < 0;
        }

        public static bool operator >(Angle left, Angle right)
        {
            return Compare(left, right) > 0;
        }

        public static bool operator <=(Angle left, Angle right)
        {
            return Compare(left, right) <= 0;
        }

        public static bool operator >=(Angle left, Angle right)
        {
            return Compare(left, right) >= 0;
        }

        public static Angle operator +(Angle left, Angle right)
        {
            // Sums in radians and then wraps: 350 + 20 degrees gives 370, which is stored as 10.
            return new Angle(left.Radians + right.Radians, AngleUnits.Radians);
        }

        public static Angle operator -(Angle left, Angle right)
        {
            return new Angle(left.Radians - right.Radians, AngleUnits.Radians);
        }

        public static Angle operator /(float left, Angle right)
        {
            // The divisor is the stored radians, so this guard rejects 0 degrees and any whole
            // turn, which wraps to 0.
            Guard.AreNotEqual(right.Radians, 0);
            return new Angle(left / right.Radians, AngleUnits.Radians);
        }

        public static Angle operator /(Angle left, float right)
        {
            Guard.AreNotEqual(right, 0);
            return new Angle(left.Radians / right, AngleUnits.Radians);
        }

        public static Angle operator *(float left, Angle right)
        {
            return new Angle(left * right.Radians, AngleUnits.Radians);
        }

        public static Angle operator *(Angle left, float right)
        {
            return new Angle(right * left.Radians, AngleUnits.Radians);
        }

        public static Angle operator *(Angle left, Angle right)
        {
            // The product of the two radian values is itself read as radians, then wrapped.
            return new Angle(right.Radians * left.Radians, AngleUnits.Radians);
        }

        public float Degrees { get; }

        public float Radians { get; }
    }
}
