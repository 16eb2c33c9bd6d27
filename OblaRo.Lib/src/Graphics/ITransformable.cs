namespace OblaRo.Graphics
{
    /// <summary>
    /// A serializable graphics object that can be copied through a transform (see
    /// <see cref="Transformable{TSelf}"/>).
    /// </summary>
    public interface ITransformable : ICanTransform<ITransformable>, ISerializable, IEquivalence
    {
    }
}
