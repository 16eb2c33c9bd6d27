using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides a base object that can be transformed
    /// </summary>
    /// <seealso cref="ITransformable" />
    public class Transformable<TSelf> : Serializable<TSelf>, ITransformable
        where TSelf : Transformable<TSelf>, new()
    {
        /// <summary>
        /// Transforms this instance by the specified matrix.
        /// </summary>
        /// <param name="matrix">The matrix.</param>
        /// <returns>This instance.</returns>
        public TSelf Transform(ITransform matrix)
        {
            // Always works on a deep clone, so the source object is never changed, even for the
            // identity matrix.
            var result = Clone(true);

            // The identity matrix leaves the clone as it is and skips the property pass.
            if (!matrix.IsIdentity)
            {
                // The clone is passed as both receiver and target, so overrides read and write the
                // same clone.
                result.TransformProperties(result, matrix);
            }

            return result;
        }

        /// <inheritdoc />
        ITransformable ICanTransform<ITransformable>.Transform(ITransform matrix)
            => Transform(matrix);

        /// <summary>
        /// Transforms properties of this object by a specified scale.
        /// </summary>
        /// <param name="transformed">The object being transformed</param>
        /// <param name="matrix">The matrix.</param>
        protected virtual void TransformProperties(TSelf transformed, ITransform matrix)
        {
        }
    }
}
