/*
 * Holds text font settings (family, size, weight, italic, strike-through, underline, alignment)
 * and maps weight plus italic to a FontVariant. Each property setter stores through
 * Notifier.SetProperty and, only when that reports a change, raises Changed and then the
 * property-change notification. Serialization registers each property with lambdas that go through
 * those same setters, so a restored value that differs from the current one raises the same
 * events. IsEquivalent and the explicit Transform build on those properties: the first compares
 * them, and the second copies them and rescales the size.
 */
using System;

using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using TextWeight = OblaRo.Graphics.Text.TextWeight;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;
using TextAlign = OblaRo.Graphics.Text.TextAlign;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Font settings for text; each effective setter raises Changed, which an owning TextStyle
    /// passes on.
    /// </summary>
    public class TextFormat : SerializableObject<TextFormat>, ITextFormat, IEquivalence
    {
        /// <summary>
        /// Raised from OnChanged after a setter has stored a new value, and before
        /// OnPropertyChanged runs for that property.
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>
        /// A format has no data object type of its own and is serialized as a field of TextStyle.
        /// </summary>
        public TextFormat() : base(DataObjectType.Unknown)
        {
        }

        /// <summary>
        /// Calling the base first keeps the inherited fields registered alongside the seven added
        /// below.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The string keys name the serialized fields, so renaming one changes the key that is
            // written and looked up.
            fields.ForType<TextFormat>()
                .Add("FontFamily", (r) => r.FontFamily, (r, v) => r.FontFamily = v)
                .Add("FontSize", (r) => r.FontSize, (r, v) => r.FontSize = v)
                .Add("Weight", (r) => r.Weight, (r, v) => r.Weight = v)
                .Add("IsItalic", (r) => r.IsItalic, (r, v) => r.IsItalic = v)
                .Add("IsStrikeThrough", (r) => r.IsStrikeThrough, (r, v) => r.IsStrikeThrough = v)
                .Add("IsUnderlined", (r) => r.IsUnderlined, (r, v) => r.IsUnderlined = v)
                .Add("Alignment", (r) => r.Alignment, (r, v) => r.Alignment = v);
        }

        public bool IsEquivalent(ITextFormat other, Tolerance tolerance)
        {
            // A null argument gives false rather than an exception.
            if (other == null)
                return false;

            // Flags and weight must match exactly; only FontSize is compared with the tolerance.
            if (other.Weight != Weight || other.IsItalic != IsItalic || other.IsStrikeThrough != IsStrikeThrough || other.IsUnderlined != IsUnderlined)
                return false;

            // FontFamily uses string equality, which is ordinal and case-sensitive, so "Arial" and
            // "arial" are not equivalent; sizes such as 12 and 12.0001 can still match under a
            // loose tolerance.
            if (FontFamily != other.FontFamily || !FontSize.IsEquivalent(other.FontSize, tolerance) || other.Alignment != Alignment)
                return false;

            return true;
        }

        /// <summary>
        /// Virtual so a subclass can act on every effective change; an override that skips the base
        /// call stops Changed from being raised.
        /// </summary>
        protected virtual void OnChanged()
        {
            Notifier.RaiseEvent(Changed);
        }

        /// <summary>
        /// A transformed copy: only the font size scales, as in <see cref="TextStyle.Transform"/>.
        /// </summary>
        OblaRo.Graphics.ITransformable ICanTransform<OblaRo.Graphics.ITransformable>.Transform(ITransform matrix)
        {
            // Works on a copy so this format keeps its own settings and raises no events; setting
            // the size below raises the copy's events instead.
            var result = Clone(true);
            // Only the size goes through the matrix; family, weight, flags and alignment stay as
            // copied.
            result.FontSize = matrix.Transform(FontSize);
            return result;
        }

        private string _fontFamily;
        private float _fontSize;
        private TextWeight _weight;
        private bool _isItalic;
        private bool _isStrikeThrough;
        private bool _isUnderlined;
        private TextAlign _alignment;

        public string FontFamily
        {
            get => _fontFamily;
            set
            {
                // When SetProperty returns false the setter returns at once, so neither Changed
                // nor the property notification fires.
                if (!Notifier.SetProperty(ref _fontFamily, value, out var oldValue))
                    return;

                // Changed fires before the property notification, and handlers of both read the
                // new value already stored.
                OnChanged();
                OnPropertyChanged();
            }
        }

        public float FontSize
        {
            get => _fontSize;
            set
            {
                // No range check here: zero or negative sizes are stored and announced like any
                // other value.
                if (!Notifier.SetProperty(ref _fontSize, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public TextWeight Weight
        {
            get => _weight;
            set
            {
                if (!Notifier.SetProperty(ref _weight, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public bool IsItalic
        {
            get => _isItalic;
            set
            {
                if (!Notifier.SetProperty(ref _isItalic, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public bool IsStrikeThrough
        {
            get => _isStrikeThrough;
            set
            {
                if (!Notifier.SetProperty(ref _isStrikeThrough, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public bool IsUnderlined
        {
            get => _isUnderlined;
            set
            {
                if (!Notifier.SetProperty(ref _isUnderlined, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        public TextAlign Alignment
        {
            get => _alignment;
            set
            {
                if (!Notifier.SetProperty(ref _alignment, value, out var oldValue))
                    return;

                OnChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Worked example: Bold with IsItalic true gives FontVariant.Bold | FontVariant.Italic.
        /// </summary>
        public FontVariant FontVariant => Weight.ToFontVariant(IsItalic);
    }

    public static class TextFormatExtensions
    {
        /// <summary>
        /// With isItalic left at its default the result carries no italic part; for example Light
        /// with isItalic true gives FontVariant.Light | FontVariant.Italic.
        /// </summary>
        public static FontVariant ToFontVariant(this TextWeight source, bool isItalic = false)
        {
            var italic = isItalic ? FontVariant.Italic : FontVariant.Regular;

            // Weights not listed in this mapping fall back to Regular.
            var result = source switch
            {
                TextWeight.Thin => FontVariant.Thin,
                TextWeight.ExtraLight => FontVariant.ExtraLight,
                TextWeight.Light => FontVariant.Light,
                TextWeight.Normal => FontVariant.Regular,
                TextWeight.Medium => FontVariant.Medium,
                TextWeight.SemiBold => FontVariant.SemiBold,
                TextWeight.Bold => FontVariant.Bold,
                TextWeight.ExtraBold => FontVariant.ExtraBold,
                TextWeight.Black => FontVariant.Black,
                TextWeight.ExtraBlack => FontVariant.ExtraBlack,
                _ => FontVariant.Regular,
            };

            // Weight and italic are combined by bitwise OR, treating FontVariant as a set of
            // flags.
            return result | italic;
        }
    }
}
