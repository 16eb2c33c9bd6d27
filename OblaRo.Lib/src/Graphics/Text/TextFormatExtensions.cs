using System.Diagnostics.CodeAnalysis;
using OblaRo.Media;

namespace OblaRo.Graphics.Text
{
    /// <summary>
    /// Provides useful extensions for the <see cref="TextFormat"/> type and <see cref="TextWeight"/> enumeration.
    /// </summary>
    public static class TextFormatExtensions
    {
        /// <summary>
        /// Converts the text weight to a font variant.
        /// </summary>
        /// <param name="source">The source weight.</param>
        /// <param name="isItalic">if set to <c>true</c> [is italic].</param>
        /// <returns>The <see cref="FontVariant"/></returns>
        public static FontVariant ToFontVariant(this TextWeight source, bool isItalic = false)
        {
            // Italic is a flag combined with the weight below, so FontVariant must allow bitwise
            // combination.
            var italic = isItalic ? FontVariant.Italic : FontVariant.Normal;
            // Each weight maps to its own variant; an unknown weight falls back to regular.
            var variant = source switch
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
                _ => FontVariant.Regular
            };
            // E.g. bold with italic gives Bold | Italic.
            return variant | italic;
        }
    }
}
