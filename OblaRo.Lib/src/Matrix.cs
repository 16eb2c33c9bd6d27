/*
 * An immutable 3×3 affine matrix for 2D transforms, stored as three column arrays
 * (_m[column][row]) with the translation in the third column. Factory methods build scale,
 * translation and rotation matrices from column-major arrays. Transform maps points, extents,
 * sizes and lengths by multiplying the matrix with (x, y, 1). A default instance, whose array is
 * null, acts as Identity for the array exports, Transpose, Invert and IsIdentity.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo;

public readonly struct Matrix : IMatrix, ITransform, IEquivalence
{
    readonly float[][] _m;

    public static Matrix Identity { get; } = new Matrix(MatrixHelper.Identity(3));

    public Matrix(IMatrix matrix) : this(matrix.ToColumnArrays())
    {
    }

    public Matrix(float[][] columnArrays)
    {
        // Exactly three columns are required; a wrong count fails through Guard before anything is
        // stored.
        Guard.AreEqual(columnArrays.Length, 3, "count");

        _m = MatrixHelper.Duplicate(columnArrays);
    }

    bool IEquivalence.IsEquivalent(object other)
    {
        return other is Matrix m && IsEquivalent(m);
    }

    bool IEquivalence.IsEquivalent(object other, Tolerance tolerance)
    {
        return other is Matrix m && IsEquivalent(m, tolerance);
    }

    public bool IsEquivalent(Matrix other) => IsEquivalent(other, Tolerance.DefaultOffset);

    public bool IsEquivalent(Matrix other, Tolerance tolerance)
    {
        return MatrixHelper.AreEquivalent(_m, other.ToColumnArrays(), tolerance);
    }

    public Matrix Multiply(IMatrix post)
    {
        Guard.IsNotNull(post, nameof(post));

        return new Matrix(MatrixHelper.Product(ToColumnArrays(), post.ToColumnArrays()));
    }

    public Matrix ToMatrix() => this;

    public Extent Transform(Extent extent)
    {
        // Only these two corners are transformed; Min and Abs then normalise the box so a flip
        // still yields positive width and height, e.g. a scale of (-1,-1) about the origin maps
        // extent (0,0,10,5) to x=-10, y=-5, width 10, height 5.
        var tl = Transform(extent.TopLeft);
        var br = Transform(extent.BottomRight);

        var x = Math.Min(tl.X, br.X);
        var y = Math.Min(tl.Y, br.Y);
        var width = Math.Abs(br.X - tl.X);
        var height = Math.Abs(br.Y - tl.Y);

        return new Extent(x, y, width, height);
    }

    public Point Transform(Point point)
    {
        Guard.IsNotNanOrInfinity(point.X, nameof(point));
        Guard.IsNotNanOrInfinity(point.Y, nameof(point));

        return (this * point.ToVector()).ToPoint();
    }
    public IReadOnlyList<Point> Transform(IReadOnlyList<Point> points)
    {
        var r = new List<Point>(points.Count);

        foreach (var point in points)
        {
            r.Add(Transform(point));
        }

        return r;
    }

    public Point Transform(float x, float y) => Transform(new Point(x, y));

    public Size Transform(Size size) => Transform(new Extent(size)).Size;

    /// <summary>
    /// Measures a vertical length by comparing only the Y values of the images of (0,0) and
    /// (0,points), so under a uniform scale of 2 about the origin a length of 5 gives 10.
    /// </summary>
    public float Transform(float points) {
        var p1 = Transform(0, points);
        var p0 = Transform(0, 0);

        return Math.Abs(p1.Y - p0.Y);
    }

    public override bool Equals(object? obj)
    {
        return obj is Matrix m && Equals(this, m);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();

        foreach (var value in ToColumnMajorArray())
        {
            hash.Add(value);
        }

        return hash.ToHashCode();
    }

    public override string ToString() => MatrixHelper.AsString(ToColumnArrays());

    /// <summary>
    /// A default matrix transposes and inverts to Identity instead of touching the null array.
    /// </summary>
    public Matrix Transpose() => IsInitialized ? new Matrix(MatrixHelper.Transpose(_m)) : Identity;
    public Matrix Invert() => IsInitialized ? new Matrix(MatrixHelper.Inverse(_m)) : Identity;

    /// <summary>
    /// Uses Tolerance.None, so this static Equals compares exactly, unlike the instance
    /// IsEquivalent(Matrix), which uses Tolerance.DefaultOffset.
    /// </summary>
    public static bool Equals(Matrix x, Matrix y) => x.IsEquivalent(y, Tolerance.None);

    /// <summary>
    /// Elements 0–2 form the first column, 3–5 the second and 6–8 the third (the translation); the
    /// array needs at least nine entries.
    /// </summary>
    public static Matrix FromColumnMajorArray(float[] columnMajorArray) => new Matrix(new[] {
        new float[] { columnMajorArray[0], columnMajorArray[1], columnMajorArray[2] },
        new float[] { columnMajorArray[3], columnMajorArray[4], columnMajorArray[5] },
        new float[] { columnMajorArray[6], columnMajorArray[7], columnMajorArray[8] }
    });

    public static Matrix Multiply(IMatrix x, IMatrix y) => new Matrix(MatrixHelper.Product(x.ToColumnArrays(), y.ToColumnArrays()));

    public static Vector Multiply(Matrix matrix, Vector vector)
    {
        // Each row array is dotted with (x, y, 1), so x' = M11·x + M21·y + M31 and y' = M12·x +
        // M22·y + M32; the third result is dropped.
        var resolved = MatrixHelper.VectorProduct(matrix.ToRowArrays(), new[] { vector.X, vector.Y, 1f });

        return new Vector(resolved[0], resolved[1]);
    }

    /// <summary>See xaml Scale</summary>
    public static Matrix CreateScaleMatrix(Vector scale, Point center) => FromColumnMajorArray(new[] {
        scale.X, 0f, 0f,
        0f, scale.Y, 0f,
        center.X * (1 - scale.X), center.Y * (1 - scale.Y), 1f,
    });

    /// <summary>See xaml Translate</summary>
    public static Matrix CreateTranslationMatrix(Vector translate) => FromColumnMajorArray(new[] {
        1f, 0f, 0f,
        0f, 1f, 0f,
        translate.X, translate.Y, 1f
    });

    /// <summary>See xaml Rotate</summary>
    public static Matrix CreateRotationMatrix(float degreesClockwise, Point center)
    {
        // Column one is (cos, sin) and column two (−sin, cos), and the third column keeps the
        // center fixed; e.g. 90° about (0,0) maps (1,0) to (0,1).
        var r = degreesClockwise * Constants.DegreesToRadians;
        var c = (float)Math.Cos(r);
        var s = (float)Math.Sin(r);

        return FromColumnMajorArray(new[] {
            c, s, 0f,
            -s, c, 0f,
            center.X * (1 - c) + center.Y * s, center.Y * (1 - c) - center.X * s, 1f
        });
    }
    /// <summary>
    /// Gives the same translation column as CreateScaleMatrix: for scale (2,2) about (10,10) it
    /// gives (−10,−10), so the center maps to 2·10−10 = 10 and stays put.
    /// </summary>
    public static Vector GetTranslationForScale(Vector scale, Point center) => new Vector(center.X * (1f - scale.X), center.Y * (1f - scale.Y));

    public static Vector GetTranslationForRotate(float degreesClockwise, Point center)
    {
        var r = degreesClockwise * Constants.DegreesToRadians;
        var c = (float)Math.Cos(r);
        var s = (float)Math.Sin(r);

        return new Vector(center.X * (1 - c) + center.Y * s, center.Y * (1 - c) - center.X * s);
    }

    public static Matrix operator *(Matrix x, IMatrix y) => Multiply(x, y);
    public static Matrix operator *(IMatrix x, Matrix y) => Multiply(x, y);
    public static Vector operator *(Matrix x, Vector v) => Multiply(x, v);

    public static bool operator ==(Matrix x, IMatrix y) => Equals(x, y);
    public static bool operator ==(IMatrix x, Matrix y) => Equals(x, y);

    public static bool operator !=(Matrix x, IMatrix y) => !Equals(x, y);
    public static bool operator !=(IMatrix x, Matrix y) => !Equals(x, y);

    public bool IsInitialized { get { return _m != null; } }
    /// <summary>
    /// Each call builds fresh arrays, so callers can modify the result without affecting this
    /// matrix; a default instance returns Identity's values.
    /// </summary>
    public float[][] ToColumnArrays() => IsInitialized ? new[]
        {
            new float[] { _m[0][0], _m[0][1], _m[0][2] },
            new float[] { _m[1][0], _m[1][1], _m[1][2] },
            new float[] { _m[2][0], _m[2][1], _m[2][2] }
        } : Identity.ToColumnArrays();

    public float[][] ToRowArrays() => IsInitialized ? new[]
        {
            new float[] { _m[0][0], _m[1][0], _m[2][0] },
            new float[] { _m[0][1], _m[1][1], _m[2][1] },
            new float[] { _m[0][2], _m[1][2], _m[2][2] }
        } : Identity.ToRowArrays();

    public float[] ToColumnMajorArray() => IsInitialized ? new[]
        {
            _m[0][0], _m[0][1], _m[0][2],
            _m[1][0], _m[1][1], _m[1][2],
            _m[2][0], _m[2][1], _m[2][2]
        } : Identity.ToColumnMajorArray();

    public float[] ToRowMajorArray() => IsInitialized ? new[]
        {
            _m[0][0], _m[1][0], _m[2][0],
            _m[0][1], _m[1][1], _m[2][1],
            _m[0][2], _m[1][2], _m[2][2]
        } : Identity.ToRowMajorArray();

    ITransform ITransform.Inverse => Invert();

    public bool IsIdentity => IsInitialized ? Identity.IsEquivalent(this) : true;

    /// <summary>
    /// The first digit is the column index plus one and the second is the row index plus one, e.g.
    /// M31 = _m[2][0] is the X translation.
    /// </summary>
    public float M11 => _m[0][0];
    public float M21 => _m[1][0];
    public float M31 => _m[2][0];
    public float M12 => _m[0][1];
    public float M22 => _m[1][1];
    public float M32 => _m[2][1];
    public float M13 => _m[0][2];
    public float M23 => _m[1][2];
    public float M33 => _m[2][2];
}
