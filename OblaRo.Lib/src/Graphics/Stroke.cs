using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides information about an object's stroke or border
    /// </summary>
    public sealed class Stroke : Transformable<Stroke>, IStroke
    {
        private IBrush _brush = new SolidColorBrush(Colors.Black);
        private StrokeJointStyle _jointStyle;
        private float _thickness;

        /// <inheritdoc />
        protected override void TransformProperties(Stroke transformed, ITransform matrix)
        {
            base.TransformProperties(transformed, matrix);

            // Transforms the brush of the clone, so the source stroke keeps its own brush.
            transformed.Brush = (IBrush) transformed.Brush.Transform(matrix);
            // Thickness scales with the matrix, so a stroke of 2 under a 2x scale becomes 4.
            transformed.Thickness = matrix.Transform(transformed.Thickness);
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields are registered first, like the other transformable types.
            base.FillSerializableFields(fields);
            fields.ForType<Stroke>()
                .Add<IBrush>(nameof(Brush), r => r.Brush, (r, v) => r.Brush = v)
                .Add<StrokeJointStyle>(nameof(JointStyle), r => r.JointStyle, (r, v) => r.JointStyle = v)
                .Add<float>(nameof(Thickness), r => r.Thickness, (r, v) => r.Thickness = v);
        }

        /// <summary>
        /// Gets the brush.
        /// </summary>
        /// <value>
        /// The brush.
        /// </value>
        public IBrush Brush
        {
            get => _brush;
            // A null brush, whether set directly or loaded, falls back to black, so Brush is never
            // null.
            private set => _brush = value ?? new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Gets the joint style.
        /// </summary>
        /// <value>
        /// The joint style.
        /// </value>
        public StrokeJointStyle JointStyle
        {
            get => _jointStyle;
            private set => _jointStyle = value;
        }

        /// <summary>
        /// Gets the thickness.
        /// </summary>
        /// <value>
        /// The thickness.
        /// </value>
        public float Thickness
        {
            get => _thickness;
            private set => _thickness = value;
        }
    }
}
