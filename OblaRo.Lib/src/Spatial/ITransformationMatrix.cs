/*
 * Contract for matrices that transform, compare for equivalence and clone, with conversion to
 * TransformationMatrix and Matrix, multiplication, an inverse and an identity test.
 */
namespace OblaRo.Spatial;

// transformations for use in graphics

public interface ITransformationMatrix : IMatrix, ITransform, IEquivalence,
    ICanClone<ITransformationMatrix>, ICanClone
{
    TransformationMatrix ToTransformationMatrix();
    TransformationMatrix Multiply(ITransformationMatrix other);
    ITransformationMatrix Inverse  { get; }
    bool IsIdentity  { get; }
    Matrix ToMatrix();
}
