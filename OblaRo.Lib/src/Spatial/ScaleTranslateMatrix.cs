/*
 * Holds an axis-aligned affine transform: a per-axis scale about ScaleOrigin followed by a
 * translation, so a point maps to (p minus origin) times scale plus origin plus translate. The
 * three public properties are the only transform state. Every matrix view, whether M11 to M33, the
 * arrays, Matrix or TransformationMatrix, is computed from them on demand. Each setter rejects
 * non-finite values and ignores equivalent ones; any other value goes to OnChanged, which marks
 * the cached inverse stale and raises Changed. Inverse is rebuilt lazily under the lock into one
 * reused instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Spatial;

public class ScaleTranslateMatrix : SerializableObject<ScaleTranslateMatrix>, IScaleTranslateMatrix {
	/// <summary>
	/// A shared default with scale 1 about the origin and no translation.
	/// </summary>
	public static IScaleTranslateMatrix Identity { get; } = new ScaleTranslateMatrix();

	/// <summary>
	/// Created once and then updated in place, so a previously returned Inverse changes after this
	/// matrix changes and Inverse is read again.
	/// </summary>
	private ScaleTranslateMatrix? _inverse;
	private bool _isInverseValid;
	private Vector _scale;
	private Point _scaleOrigin;
	private Vector _translate;

	public event EventHandler? Changed;

	/// <summary>Create a new transform with the same values as the source but without any reference.</summary>
	/// <param name="source">The transform to make a copy of the original values.</param>
	public ScaleTranslateMatrix(IScaleTranslateMatrix source)
		: this(source.Scale, source.ScaleOrigin, source.Translate) { }

	public ScaleTranslateMatrix()
		: this(new Vector(1), Point.Origin, Vector.Zero) { }

	public ScaleTranslateMatrix(Vector scale)
		: this(scale, Point.Origin, Vector.Zero) { }

	public ScaleTranslateMatrix(Vector scale, Vector translate)
		: this(scale, Point.Origin, translate) { }

	public ScaleTranslateMatrix(Vector scale, Point scaleOrigin)
		: this(scale, scaleOrigin, Vector.Zero) { }

	public ScaleTranslateMatrix(Vector scale, Point scaleOrigin, Vector translate)
		: base(DataObjectType.Unknown) {
		// Each assignment goes through its setter, so the finiteness guards also apply to
		// constructor arguments.
		Scale = scale;
		Translate = translate;
		ScaleOrigin = scaleOrigin;
	}
	#region ToString
	public override string ToString() =>
		$"[{string.Join(", ", ToColumnMajorArray().Select(i => NumericExtensions.ToStringInvariant(i)))}]";
	#endregion
	#region IScaleTranslateMatrix Members
	#region IsIdentity
	/// <summary>
	/// ScaleOrigin is not checked, since with a scale of 1 it cancels out of M13 and M23.
	/// </summary>
	public bool IsIdentity =>
		Scale.IsEquivalent(new Vector(1)) && Translate.IsEquivalentToZeroVector();
	#endregion
	#region Multiply
	/// <summary>
	/// Delegates to other, passing this transform in its full matrix form.
	/// </summary>
	public TransformationMatrix Multiply(ITransformationMatrix other) =>
		other.Multiply(ToTransformationMatrix());

	/// <summary>
	/// Composes this transform followed by other into one about the origin. Example: this scales X
	/// by 2 and translates by 3, and other scales by 5 and translates by 1. Then a is 10 and b is 1
	/// plus 5 times 3, giving 16, so X of 1 maps to 26 either way (1 to 5 to 26).
	/// </summary>
	public ScaleTranslateMatrix Apply(IScaleTranslateMatrix other) {
		var a = M11 * other.M11;
		var b = other.M13 + other.M11 * M13;
		var c = M22 * other.M22;
		var d = other.M23 + other.M22 * M23;
		return new ScaleTranslateMatrix(new Vector(a, c), new Vector(b, d));
	}
	#endregion
	#region SetIdentity
	public void SetIdentity() {
		Scale = new Vector(1);
		Translate = Vector.Zero;
		ScaleOrigin = Point.Origin;
	}
	#endregion
	#region Inverse
	public IScaleTranslateMatrix Inverse {
		get {
			using (var locker = TimedLocker.Lock(SyncLock)) {
				var result = _inverse;
				if (!_isInverseValid) {
					if (_inverse == null) {
						_inverse = new ScaleTranslateMatrix();
					}
					// The inverse keeps the same origin, with scale 1/s and translate minus t/s.
					// Example: with s 2, o 5 and t 4, the point 7 maps to 13, and the inverse maps
					// 13 back to (13-5)/2+5-2, giving 7.
					_inverse.Scale = 1 / Scale;
					_inverse.ScaleOrigin = ScaleOrigin;
					_inverse.Translate = -Translate / Scale;
					_isInverseValid = true;
					result = _inverse;
				}
				return result!;
			}
		}
	}
	#endregion
	#region CopyTo (IScaleTranslateMatrix or ScaleTranslateMatrix)
	public override void CopyTo(ScaleTranslateMatrix destination, bool deepCopy) {
		// Values go through the destination's setters, so it raises its own change notifications
		// before the base copy runs.
		destination.Scale = Scale;
		destination.Translate = Translate;
		destination.ScaleOrigin = ScaleOrigin;
		base.CopyTo(destination, deepCopy);
	}
	#endregion
	#region IsEquivalent
	public override bool IsEquivalent(object? other, Tolerance tolerance) {
		// Compares the three stored properties rather than the resulting matrix, so transforms
		// with different origins but identical effect are not equivalent.
		if (other is IScaleTranslateMatrix matrix) {
			if (Scale.IsEquivalent(matrix.Scale, tolerance) &&
				ScaleOrigin.IsEquivalent(matrix.ScaleOrigin, tolerance) &&
				Translate.IsEquivalent(matrix.Translate, tolerance)) {
				return true;
			}
			return false;
		}
		return false;
	}
	#endregion
	#region Scale
	public Vector Scale {
		get => _scale;
		set {
			Guard.IsNotNanOrInfinity(value.X);
			Guard.IsNotNanOrInfinity(value.Y);

			if (_scale.IsEquivalent(value)) {
				return;
			}
			_scale = value;

			OnChanged();
			OnPropertyChanged();
		}
	}
	#endregion
	#region Translate
	public Vector Translate {
		get => _translate;
		set {
			Guard.IsNotNanOrInfinity(value.X);
			Guard.IsNotNanOrInfinity(value.Y);

			if (_translate.IsEquivalent(value)) {
				return;
			}
			_translate = value;

			OnChanged();
			OnPropertyChanged();
		}
	}
	#endregion
	#region ScaleOrigin
	public Point ScaleOrigin {
		get => _scaleOrigin;
		set {
			Guard.IsNotNanOrInfinity(value.X);
			Guard.IsNotNanOrInfinity(value.Y);

			if (_scaleOrigin.IsEquivalent(value)) {
				return;
			}
			_scaleOrigin = value;

			OnChanged();
			OnPropertyChanged();
		}
	}
	#endregion
	#endregion
	#region ITransform Members
	#region Transform
	public Extent Transform(Extent extent) {
		// Transforming just the top-left and bottom-right is accurate because the values are scaled from origin,
		// and then translated. Therefore scaling of negative values (flipping around origin) can be handled
		// accurately in a single pass over just the TopLeft and BottomRight.
		var topLeft = Transform(extent.TopLeft);
		var bottomRight = Transform(extent.BottomRight);
		// Min and Abs restore a positive-size extent when a negative scale swaps the corners.
		var x = Math.Min(topLeft.X, bottomRight.X);
		var y = Math.Min(topLeft.Y, bottomRight.Y);
		var width = Math.Abs(bottomRight.X - topLeft.X);
		var height = Math.Abs(bottomRight.Y - topLeft.Y);
		return new Extent(x, y, width, height);
	}

	public Point Transform(Point point) {
		Guard.IsNotNanOrInfinity(point.X);
		Guard.IsNotNanOrInfinity(point.Y);

		var origin = ScaleOrigin.ToVector();
		return ((point - origin) * Scale) + origin + Translate;
	}

	public IReadOnlyList<Point> Transform(IReadOnlyList<Point> points) {
		var transformedPoints = new Point[points.Count];
		for (var index = 0; index < points.Count; index++) {
			transformedPoints[index] = Transform(points[index]);
		}
		return transformedPoints.AsReadOnlyArray();
	}

	public Point Transform(float x, float y) =>
		Transform(new Point(x, y));

	/// <summary>
	/// The size is transformed as an extent, so translation drops out and a negative scale still
	/// gives a positive size.
	/// </summary>
	public Size Transform(Size size) =>
		Transform(new Extent(size)).Size;

	/// <summary>
	/// A single length is measured along Y only: with scale (2, 3), Transform(4) returns 12.
	/// </summary>
	public float Transform(float points) =>
		Math.Abs(Transform(0, points).Y - Transform(0, 0).Y);
	#endregion
	#region ToMatrix
	/// <summary>
	/// The arguments follow the same order as ToRowMajorArray.
	/// </summary>
	public TransformationMatrix ToTransformationMatrix() =>
		new TransformationMatrix(
			M11, M21, M31,
			M12, M22, M32,
			M13, M23, M33);
	#endregion
	#endregion
	#region Matrix Members
	#region Multiply
	public Matrix Multiply(IMatrix post) =>
		ToMatrix().Multiply(post);
	#endregion
	#region Transpose
	public Matrix Transpose() =>
		ToMatrix().Transpose();
	#endregion
	#region Invert
	/// <summary>
	/// Reuses the cached Inverse rather than inverting the full matrix.
	/// </summary>
	public Matrix Invert() =>
		Inverse.ToMatrix();
	#endregion
	#region Inverse
	ITransform ITransform.Inverse => Inverse;
	#endregion
	#region ToMatrix
	public Matrix ToMatrix() =>
		Matrix.FromColumnMajorArray(ToColumnMajorArray());
	#endregion
	#region ToColumnArrays
	/// <summary>
	/// The inner arrays here are the consecutive triples of ToColumnMajorArray, and those of
	/// ToRowArrays are the triples of ToRowMajorArray.
	/// </summary>
	public float[][] ToColumnArrays() => new[] {
		new[] { M11, M12, M13 },
		new[] { M21, M22, M23 },
		new[] { M31, M32, M33 }
	};
	#endregion
	#region ToRowArrays
	public float[][] ToRowArrays() => new[] {
		new[] { M11, M21, M31 },
		new[] { M12, M22, M32 },
		new[] { M13, M23, M33 }
	};
	#endregion
	#region ToColumnMajorArray
	public float[] ToColumnMajorArray() => new[] {
		M11, M12, M13,
		M21, M22, M23,
		M31, M32, M33
	};
	#endregion
	#region ToRowMajorArray
	public float[] ToRowMajorArray() => new[] {
		M11, M21, M31,
		M12, M22, M32,
		M13, M23, M33,
	};
	#endregion
	#endregion

	#region Protected methods
	#region OnChanged
	/// <summary>Raise Changed event. It's assumed that any properties referencing interior values call this function.</summary>
	protected virtual void OnChanged(bool raiseEventSynchronously = false) {
		// Only the stale flag is set under the lock; the event is raised after release.
		using (var locker = TimedLocker.Lock(SyncLock)) {
			_isInverseValid = false;
		}

		this.Notifier.RaiseEvent(Changed, raiseEventSynchronously);
	}
	#endregion
	#endregion
	#region ICanClone<out ITransformationMatrix>
	ITransformationMatrix ICanClone<ITransformationMatrix>.Clone(bool deepCopy) =>
		Clone(deepCopy);
	#endregion

	#region ITransformationMatrix
	/// <summary>
	/// The off-diagonal linear terms are zero and M33 is one because there is no rotation or shear;
	/// M13 and M23 fold the scale origin into the translation.
	/// </summary>
	public float M11 => Scale.X;
	public float M21 => 0;
	public float M31 => 0;
	public float M12 => 0;
	public float M22 => Scale.Y;
	public float M32 => 0;
	public float M13 => (ScaleOrigin.X * (1 - Scale.X)) + Translate.X;
	public float M23 => (ScaleOrigin.Y * (1 - Scale.Y)) + Translate.Y;
	public float M33 => 1;
	ITransformationMatrix ITransformationMatrix.Inverse => Inverse;
	#endregion
}
