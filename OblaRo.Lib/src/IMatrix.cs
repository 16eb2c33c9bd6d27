namespace OblaRo;

/// <summary>
/// A 3×3 affine matrix, read as arrays or element by element (M[column][row] as Mcr).
/// </summary>
public interface IMatrix
{
    float M11 { get; }
    float M21 { get; }
    float M31 { get; }
    float M12 { get; }
    float M22 { get; }
    float M32 { get; }
    float M13 { get; }
    float M23 { get; }
    float M33 { get; }

    Matrix ToMatrix();

    /// <summary>
    /// Returns this × post, so applied to a vector post acts first.
    /// </summary>
    Matrix Multiply(IMatrix post);

    Matrix Transpose();

    Matrix Invert();

    float[][] ToColumnArrays();

    float[][] ToRowArrays();

    float[] ToColumnMajorArray();

    float[] ToRowMajorArray();
}
