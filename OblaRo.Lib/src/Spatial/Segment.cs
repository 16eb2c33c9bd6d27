/*
 * Represents a directed segment from Begin to End and answers geometric questions with 2D cross
 * products: signed distance to its line, segment intersection and point containment. Equality is
 * exact and ordered, while IsEquivalent allows a tolerance; a reversed segment matches under
 * neither.
 */
using System;

namespace OblaRo.Spatial;

public struct Segment : IEquivalence {
	public static Segment Empty { get; } = default;

	public readonly Point Begin;
	public readonly Point End;

	/// <summary>
	/// The default value is empty, and so is any segment with both ends at the origin within
	/// tolerance.
	/// </summary>
	public readonly bool IsEmpty =>
		Begin.IsEquivalentToOrigin() && End.IsEquivalentToOrigin();

	public Segment(Point begin, Point end) {
		Begin = begin;
		End = end;
	}

	/// <summary>
	/// The cross product divided by the length is the perpendicular distance to the infinite line
	/// through the segment, signed by which side p lies on. A zero-length segment gives a
	/// non-finite value.
	/// </summary>
	public readonly float DistanceToPoint(Point p) {
		var segment = End - Begin;
		var pointVector = p - Begin;
		return segment.Cross(pointVector) / segment.Length;
	}
	#region IsIntersecting
	public readonly bool IsIntersecting(Segment s, bool includeEndpoints = true) {
		var r = End - Begin;
		var s2 = s.End - s.Begin;
		var rxs = r.Cross(s2);
		if (rxs.Equals(0)) {
			// Coincidental or parallel, and doesn't intersect.
			return false;
		}
		// b is the fraction along this segment and a the fraction along s where the two lines
		// meet. Example: 0,0 to 2,2 against 0,2 to 2,0 gives rxs of -8 and both fractions 0.5, so
		// they cross at 1,1.
		var a = (Begin - s.Begin).Cross(r) / -rxs;
		var b = (s.Begin - Begin).Cross(s2) / rxs;
		if (includeEndpoints) {
			return (a >= 0 && a <= 1) && (b >= 0 && b <= 1);
		} else {
			return (a > 0 && a < 1) && (b > 0 && b < 1);
		}
	}
	#endregion
	#region TryGetIntersection
	public bool TryGetIntersection(Segment s, out Point intersection) {
		if (!IsIntersecting(s)) {
			intersection = Point.Origin;
			return false;
		}

		var r = End - Begin;
		var s2 = s.End - s.Begin;
		var rxs = r.Cross(s2);
		// t2 is the same fraction along this segment as b in IsIntersecting; the check above uses
		// the inclusive test, so touching ends count.
		var t2 = (s.Begin - Begin).Cross(s2) / rxs;
		intersection = Begin + new Point(t2 * r.X, t2 * r.Y);
		return true;
	}
	#endregion
	#region IsPointInSegment
	public readonly bool IsPointInSegment(Point p) {
		var segmentVector = End - Begin;
		var pointVector = p - Begin;

		// When either axis has no extent in both vectors, only the other axis is tested, before the
		// ratio test would divide by zero.
		if (pointVector.X == 0 && segmentVector.X == 0) {
			var ratio = pointVector.Y / segmentVector.Y;
			// When the segment is a single point, only a point at Begin is inside, and the ratio
			// computed above is unused.
			return segmentVector.Y == 0 ? pointVector.Y == 0 : ratio >= 0 && ratio <= 1;
		}
		if (pointVector.Y == 0 && segmentVector.Y == 0) {
			var ratio = pointVector.X / segmentVector.X;
			return ratio >= 0 && ratio <= 1;
		}

		float xRatio = pointVector.X / segmentVector.X;
		float yRatio = pointVector.Y / segmentVector.Y;

		// Otherwise both ratios must agree within 0.00001 and lie in 0..1. Example: 0,0 to 4,2
		// contains 2,1, with both ratios 0.5.
		return Math.Abs(xRatio - yRatio) < 0.00001f && xRatio >= 0 && xRatio <= 1;
	}
	#endregion

	#region IsEquivalent
	public bool IsEquivalent(object other) =>
		IsEquivalent(other, Tolerance.DefaultOffset);

	public readonly bool IsEquivalent(object other, Tolerance tolerance) {
		if (other is Segment segment) {
			if (Begin.IsEquivalent(segment.Begin, tolerance) &&
				End.IsEquivalent(segment.End, tolerance)) {
				return true;
			}
		}
		return false;
	}
	#endregion
	#region GetHashCode/Equals
	/// <summary>
	/// Begin and End are weighted differently, in line with the ordered comparison in Equals.
	/// </summary>
	public override readonly int GetHashCode() =>
		Begin.GetHashCode() - 2 * End.GetHashCode();

	public override readonly bool Equals(object? obj) {
		if (obj is Segment segment) {
			return Equals(this, segment);
		}
		return false;
	}

	public static bool Equals(Segment x, Segment y) =>
		x.Begin.Equals(y.Begin) && x.End.Equals(y.End);
	#endregion
	#region Operators
	public static bool operator ==(Segment x, Segment y) =>
		Equals(x, y);

	public static bool operator !=(Segment x, Segment y) =>
		!Equals(x, y);
	#endregion
}
