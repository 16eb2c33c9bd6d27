using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Graphics.Text
{
    /// <summary>
    /// Describes how text should be drawn
    /// </summary>
    public sealed class TextFormat : Transformable<TextFormat>, ITextFormat
    {
        private string _fontFamily;
        private float _fontSize;
        private TextWeight _weight;
        private bool _isItalic;
        private bool _isStrikeThrough;
        private bool _isUnderlined;
        private TextAlign _alignment;

        /// <inheritdoc />
        protected override void TransformProperties(TextFormat transformed, ITransform matrix)
        {
            base.TransformProperties(transformed, matrix);

            // Only the font size scales; a size of 12 under a 1.5x scale becomes 18, and the other
            // settings are kept.
            transformed.FontSize = matrix.Transform(transformed.FontSize);
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields are registered first so the text settings follow them.
            base.FillSerializableFields(fields);

            // Every setting is registered, so a loaded format matches the one saved, font family
            // included, which may be null.
            fields.ForType<TextFormat>()
                .Add<string>(nameof(FontFamily), r => r.FontFamily, (r, v) => r.FontFamily = v)
                .Add<float>(nameof(FontSize), r => r.FontSize, (r, v) => r.FontSize = v)
                .Add<TextWeight>(nameof(Weight), r => r.Weight, (r, v) => r.Weight = v)
                .Add<bool>(nameof(IsItalic), r => r.IsItalic, (r, v) => r.IsItalic = v)
                .Add<bool>(nameof(IsStrikeThrough), r => r.IsStrikeThrough, (r, v) => r.IsStrikeThrough = v)
                .Add<bool>(nameof(IsUnderlined), r => r.IsUnderlined, (r, v) => r.IsUnderlined = v)
                .Add<TextAlign>(nameof(Alignment), r => r.Alignment, (r, v) => r.Alignment = v);
        }

        /// <summary>
        /// Gets the name of the font family.
        /// </summary>
        /// <value>
        /// The name of the font family.
        /// </value>
        public string FontFamily
        {
            get => _fontFamily;
            private set => _fontFamily = value;
        }

        /// <summary>
        /// Gets the size of the font.
        /// </summary>
        /// <value>
        /// The size of the font.
        /// </value>
        public float FontSize
        {
            get => _fontSize;
            private set => _fontSize = value;
        }

        /// <summary>
        /// Gets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public TextWeight Weight
        {
            get => _weight;
            private set => _weight = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is italic.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is italic; otherwise, <c>false</c>.
        /// </value>
        public bool IsItalic
        {
            get => _isItalic;
            private set => _isItalic = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is strike through.
        /// </summary>
        public bool IsStrikeThrough
        {
            get => _isStrikeThrough;
            private set => _isStrikeThrough = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is underlined.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is underlined; otherwise, <c>false</c>.
        /// </value>
        public bool IsUnderlined
        {
            get => _isUnderlined;
            private set => _isUnderlined = value;
        }

        /// <summary>
        /// Gets the alignment.
        /// </summary>
        /// <value>
        /// The alignment.
        /// </value>
        public TextAlign Alignment
        {
            get => _alignment;
            private set => _alignment = value;
        }

        /// <summary>
        /// Gets the font variant.
        /// </summary>
        /// <value>
        /// The font variant.
        /// </value>
        public FontVariant FontVariant => Weight.ToFontVariant(IsItalic);
    }
}
