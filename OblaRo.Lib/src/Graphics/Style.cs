using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Graphics.Text;
using BlendMode = OblaRo.Drawing.BlendMode;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Describes the visual style of an object
    /// </summary>
    public sealed class Style : Transformable<Style>, IStyle
    {
        /// <inheritdoc />
        public IStyle WithPredominantColor(Color color)
            => Fill is not IColorBrush c || !c.CanSetPredominantColor
                ? this
                : WithFill(c.WithPredominantColor(color));

        /// <inheritdoc />
        public IStyle WithFill(IBrush fill) => CloneWith(s => s.Fill = fill, true);

        /// <inheritdoc />
        protected override void TransformProperties(Style transformed, ITransform matrix)
        {
            base.TransformProperties(transformed, matrix);

            // Fill, stroke and text format may each be null; null parts stay null after
            // transforming.
            transformed.Fill = (IBrush) transformed.Fill?.Transform(matrix);
            transformed.Stroke = (IStroke) transformed.Stroke?.Transform(matrix);
            transformed.TextFormat = (ITextFormat) transformed.TextFormat?.Transform(matrix);
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<Style>()
                .Add<IBrush>(nameof(Fill), r => r.Fill, (r, v) => r.Fill = v)
                .Add<IStroke>(nameof(Stroke), r => r.Stroke, (r, v) => r.Stroke = v)
                .Add<ITextFormat>(nameof(TextFormat), r => r.TextFormat, (r, v) => r.TextFormat = v)
                .Add<float>(nameof(Opacity), r => r.Opacity, (r, v) => r.Opacity = v)
                .Add<BlendMode>(nameof(BlendMode), r => r.BlendMode, (r, v) => r.BlendMode = v)
                .Add<bool>(nameof(DrawStrokeOverChildren), r => r.DrawStrokeOverChildren, (r, v) => r.DrawStrokeOverChildren = v);
        }

        /// <summary>
        /// Gets a value indicating whether the fill brush supports setting a predominant color.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can set the predominant color; otherwise, <c>false</c>.
        /// </value>
        public bool CanSetPredominantColor
        {
            get
            {
                // Read once so the type check and the flag test use the same brush.
                var brush = PredominantBrush;
                // Only a color brush can take a predominant color; any other brush or null gives
                // false.
                return brush is IColorBrush && brush.CanSetPredominantColor;
            }
        }

        /// <summary>
        /// Gets the predominant color for this object; may be <c>null</c>.
        /// </summary>
        /// <value>
        /// The color of the predominant.
        /// </value>
        /// <remarks>
        /// Determined by the values for <see cref="PredominantBrush"/>.
        /// </remarks>
        public Color? PredominantColor => PredominantBrush?.PredominantColor;

        /// <summary>
        /// Gets the predominant visual brush for this style.
        /// </summary>
        /// <value>
        /// The predominant visual brush.
        /// </value>
        /// <remarks>
        /// If the style contains a brush with an opaque color, the fill brush will be returned.  Otherwise, the highest opacity color value is determined.
        /// </remarks>
        public IBrush PredominantBrush
        {
            get
            {
                var fill = Fill;
                // A stroke with no thickness, or none at all, takes no part in the choice.
                var stroke = Stroke?.Thickness > 0.0f ? Stroke?.Brush : null;
                // A missing brush or color counts as transparent, so its alpha is zero.
                var fillColor = fill?.PredominantColor ?? Colors.Transparent;
                var strokeColor = stroke?.PredominantColor ?? Colors.Transparent;

                // On equal alpha the fill wins, including when both are transparent; this may
                // return null.
                if (fillColor.A == strokeColor.A)
                    return fill;

                // The brush with the higher alpha wins, e.g. a fill at alpha 128 and a stroke at
                // 255 gives the stroke.
                return fillColor.A > strokeColor.A ? fill : stroke;
            }
        }

        /// <summary>
        /// Gets the fill brush.
        /// </summary>
        /// <value>
        /// The fill.
        /// </value>
        public IBrush Fill { get; private set; }

        /// <summary>
        /// Gets the stroke object.
        /// </summary>
        /// <value>
        /// The stroke.
        /// </value>
        public IStroke Stroke { get; private set; }

        /// <summary>
        /// Gets the text format.
        /// </summary>
        /// <value>
        /// The text format.
        /// </value>
        public ITextFormat TextFormat { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the stroke should be drawn over all children rendered on this object.
        /// </summary>
        /// <value>
        /// <c>true</c> if should draw the stroke over children; otherwise, <c>false</c>.
        /// </value>
        public bool DrawStrokeOverChildren { get; private set; }

        /// <summary>
        /// Gets the opacity.
        /// </summary>
        /// <value>
        /// The opacity.
        /// </value>
        public float Opacity { get; private set; } = 1.0f;

        /// <summary>
        /// Gets the blend mode.
        /// </summary>
        public BlendMode BlendMode { get; private set; } = BlendMode.Normal;
    }
}
