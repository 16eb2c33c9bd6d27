using System.Globalization;
using System.Text;

namespace OblaRo;

/// <summary>
/// Square matrices held as jagged arrays, for <see cref="Matrix"/>. Product and AsString read the
/// arrays as columns ([column][row]), as Matrix keeps them; VectorProduct reads them as rows.
/// </summary>
public static class MatrixHelper
{
    /// <summary>
    /// The n×n identity.
    /// </summary>
    public static float[][] Identity(int n)
    {
        var m = new float[n][];
        for (var i = 0; i < n; i++)
        {
            m[i] = new float[n];
            m[i][i] = 1f;
        }

        return m;
    }

    /// <summary>
    /// A copy that shares no array with the source.
    /// </summary>
    public static float[][] Duplicate(float[][] m)
    {
        var r = new float[m.Length][];
        for (var i = 0; i < m.Length; i++)
            r[i] = (float[])m[i].Clone();

        return r;
    }

    /// <summary>
    /// True when both have the same shape and every element pair is within the tolerance.
    /// </summary>
    public static bool AreEquivalent(float[][] a, float[][] b, Tolerance tolerance)
    {
        if (a.Length != b.Length)
            return false;

        for (var i = 0; i < a.Length; i++)
        {
            if (a[i].Length != b[i].Length)
                return false;

            for (var j = 0; j < a[i].Length; j++)
            {
                if (!tolerance.AreWithinTolerance(a[i][j], b[i][j]))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The product a × b of two matrices given as column arrays, as column arrays: column j of
    /// the result is a applied to column j of b.
    /// </summary>
    public static float[][] Product(float[][] a, float[][] b)
    {
        var rows = a[0].Length;
        var r = new float[b.Length][];
        for (var j = 0; j < b.Length; j++)
        {
            r[j] = new float[rows];
            for (var i = 0; i < rows; i++)
            {
                var sum = 0f;
                for (var k = 0; k < a.Length; k++)
                    sum += a[k][i] * b[j][k];
                r[j][i] = sum;
            }
        }

        return r;
    }

    /// <summary>
    /// The matrix given as row arrays applied to the vector.
    /// </summary>
    public static float[] VectorProduct(float[][] rows, float[] vector)
    {
        var r = new float[rows.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            var sum = 0f;
            for (var k = 0; k < vector.Length; k++)
                sum += rows[i][k] * vector[k];
            r[i] = sum;
        }

        return r;
    }

    /// <summary>
    /// Swaps rows and columns.
    /// </summary>
    public static float[][] Transpose(float[][] m)
    {
        var r = new float[m[0].Length][];
        for (var i = 0; i < r.Length; i++)
        {
            r[i] = new float[m.Length];
            for (var j = 0; j < m.Length; j++)
                r[i][j] = m[j][i];
        }

        return r;
    }

    /// <summary>
    /// The inverse of a square matrix by Gauss-Jordan elimination with partial pivoting; the
    /// layout (rows or columns) is kept, as the inverse of the transpose is the transposed
    /// inverse. A singular matrix throws.
    /// </summary>
    public static float[][] Inverse(float[][] m)
    {
        var n = m.Length;
        var a = new double[n][];
        var inv = new double[n][];
        for (var i = 0; i < n; i++)
        {
            a[i] = new double[n];
            inv[i] = new double[n];
            for (var j = 0; j < n; j++)
                a[i][j] = m[i][j];
            inv[i][i] = 1d;
        }

        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var i = col + 1; i < n; i++)
            {
                if (Math.Abs(a[i][col]) > Math.Abs(a[pivot][col]))
                    pivot = i;
            }

            if (a[pivot][col] == 0d)
                throw new InvalidOperationException("The matrix is singular and has no inverse.");

            (a[col], a[pivot]) = (a[pivot], a[col]);
            (inv[col], inv[pivot]) = (inv[pivot], inv[col]);

            var p = a[col][col];
            for (var j = 0; j < n; j++)
            {
                a[col][j] /= p;
                inv[col][j] /= p;
            }

            for (var i = 0; i < n; i++)
            {
                if (i == col)
                    continue;

                var f = a[i][col];
                if (f == 0d)
                    continue;

                for (var j = 0; j < n; j++)
                {
                    a[i][j] -= f * a[col][j];
                    inv[i][j] -= f * inv[col][j];
                }
            }
        }

        var r = new float[n][];
        for (var i = 0; i < n; i++)
        {
            r[i] = new float[n];
            for (var j = 0; j < n; j++)
                r[i][j] = (float)inv[i][j];
        }

        return r;
    }

    /// <summary>
    /// The matrix row by row, e.g. "[1, 0, 5; 0, 1, 7; 0, 0, 1]" for a translation by (5, 7).
    /// </summary>
    public static string AsString(float[][] columns)
    {
        var sb = new StringBuilder("[");
        var rows = columns.Length == 0 ? 0 : columns[0].Length;
        for (var i = 0; i < rows; i++)
        {
            if (i > 0)
                sb.Append("; ");

            for (var j = 0; j < columns.Length; j++)
            {
                if (j > 0)
                    sb.Append(", ");
                sb.Append(columns[j][i].ToString(CultureInfo.InvariantCulture));
            }
        }

        return sb.Append(']').ToString();
    }
}
