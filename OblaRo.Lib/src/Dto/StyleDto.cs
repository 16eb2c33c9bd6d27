/*
 * Converts drawing styles to and from serialized form, keeping only the parts that match a style's
 * kind: fill for FilledStyle, stroke for StrokedStyle and font settings for TextStyle. Each kind
 * is checked separately, so one style can supply more than one part. Opacity and blend mode are
 * stored only when they differ from full opacity and Normal. CopyTo leaves any property whose
 * value is absent as it already was on the destination.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using TextAlign = OblaRo.Graphics.Text.TextAlign;
using TextWeight = OblaRo.Graphics.Text.TextWeight;

namespace OblaRo.Dto
{
    public class StyleDto : CreateableDto<Style>
    {
        public StyleDto() : base("Style")
        {
        }

        public StyleDto(Style style) : base(style, "Style")
        {
            if (style is FilledStyle filled)
            {
                if (filled.Fill != null)
                    Fill = new BrushDto(filled.Fill);
            }

            if (style is StrokedStyle stroked)
            {
                if (stroked.Stroke != null)
                    Stroke = new StrokeDto(stroked.Stroke);
            }

            if (style is TextStyle text)
            {
                FontFamily = Create(text.Format.FontFamily);
                FontSize = Create<float>(text.Format.FontSize);
                Weight = Create<TextWeight>(text.Format.Weight);
                IsItalicized = Create<bool>(text.Format.IsItalic);
                IsStrikeThrough = Create<bool>(text.Format.IsStrikeThrough);
                IsUnderlined = Create<bool>(text.Format.IsUnderlined);
                Alignment = Create<TextAlign>(text.Format.Alignment);
            }

            // A fully opaque style omits Opacity, so 1.0 is not stored while 0.5 is.
            if (style.Opacity < 1.0f)
                Opacity = Create<float>(style.Opacity);

            // Normal blend mode is stored as null, so only the other modes are written.
            BlendMode = style.BlendMode != Drawing.BlendMode.Normal ? Create(style.BlendMode) : null;
        }

        public override void CopyTo(Style destination, bool deepCopy = false)
        {
            // Fill and stroke are rebuilt through TryCreate and replace the destination's values
            // only when present.
            if (destination is FilledStyle filled && Fill.TryCreate(out Brush fill))
                filled.Fill = fill;

            if (destination is StrokedStyle stroked && Stroke.TryCreate(out Stroke stroke))
                stroked.Stroke = stroke;

            if (destination is TextStyle text)
            {
                if (FontFamily.TryGetValue(out string fontFamily))
                    text.Format.FontFamily = fontFamily;

                if (FontSize.TryGetValue(out float fontSize))
                    text.Format.FontSize = fontSize;

                // Weight takes priority over IsBold. The constructor never sets IsBold, so it is
                // read only from data that lacks Weight, with true mapped to Bold and false to
                // Normal.
                if (Weight.TryGetValue(out TextWeight weight))
                    text.Format.Weight = weight;
                else if (IsBold.TryGetValue(out var bold))
                    text.Format.Weight = bold ? TextWeight.Bold : TextWeight.Normal;

                if (IsItalicized.TryGetValue(out var italic))
                    text.Format.IsItalic = italic;

                if (IsStrikeThrough.TryGetValue(out var strike))
                    text.Format.IsStrikeThrough = strike;

                if (IsUnderlined.TryGetValue(out var underlined))
                    text.Format.IsUnderlined = underlined;

                if (Alignment.TryGetValue(out TextAlign align))
                    text.Format.Alignment = align;
            }

            // An absent opacity keeps the destination's own value, so copying an opaque style onto
            // a destination at 0.5 leaves it at 0.5.
            if (Opacity.TryGetValue(out float opacity))
                destination.Opacity = opacity;

            if (BlendMode.TryGetValue(out BlendMode blendMode))
                destination.BlendMode = blendMode;
        }

        public ValueDto<float> Opacity { get; set; }
        public ValueDto<BlendMode> BlendMode { get; set; }
        public BrushDto Fill { get; set; }
        public StrokeDto Stroke { get; set; }
        public StringDto FontFamily { get; set; }
        public ValueDto<float> FontSize { get; set; }
        public ValueDto<bool> IsItalicized { get; set; }
        public ValueDto<bool> IsStrikeThrough { get; set; }
        public ValueDto<bool> IsUnderlined { get; set; }
        public ValueDto<TextWeight> Weight { get; set; }
        public ValueDto<TextAlign> Alignment { get; set; }
        public ValueDto<bool> IsBold { get; set; }
    }
}
