/*
 * Works out style information from a font's display name by searching for space-delimited style
 * words. GetFontVariant classifies the weight and slant, and GetBaseFontName strips those words
 * and renderer suffixes to leave the family name. Both first append a space so a style word at the
 * very end of the name still has a space on each side.
 */
using System;
using System.Linq;

namespace OblaRo.Media
{
    public static class FontHelper
    {
        public static FontVariant GetFontVariant(string fontName)
        {
            // ensures match at end
            fontName += " ";

            // The semi and extra forms are detected first so the plain Bold and Light checks below
            // can exclude them. "Thin" counts as ExtraLight.
            bool semiBold = fontName.Contains(" SemiBold ", StringComparison.OrdinalIgnoreCase) || fontName.Contains(" Semi Bold ", StringComparison.OrdinalIgnoreCase);
            bool extraLight = fontName.Contains(" ExtraLight ", StringComparison.OrdinalIgnoreCase) || fontName.Contains(" Extra Light ", StringComparison.OrdinalIgnoreCase) || fontName.Contains(" Thin ", StringComparison.OrdinalIgnoreCase);
            // For a name such as "Foo Semi Bold", " Bold " also matches, so the !semiBold guard is
            // what keeps bold false.
            bool bold = !semiBold && fontName.Contains(" Bold ", StringComparison.OrdinalIgnoreCase);
            bool light = !extraLight && fontName.Contains(" Light ", StringComparison.OrdinalIgnoreCase);
            bool black = fontName.Contains(" Black ", StringComparison.OrdinalIgnoreCase);

            // When a name carries several weight words, the first match in this order wins, so
            // "Foo Light Black Italic" gives LightItalic.
            if (fontName.Contains(" Italic ", StringComparison.OrdinalIgnoreCase))
            {
                if (extraLight)
                    return FontVariant.ExtraLightItalic;
                if (light)
                    return FontVariant.LightItalic;
                if (semiBold)
                    return FontVariant.SemiBoldItalic;
                if (bold)
                    return FontVariant.BoldItalic;
                if (black)
                    return FontVariant.BlackItalic;
                return FontVariant.Italic;
            }

            if (extraLight)
                return FontVariant.ExtraLight;
            if (light)
                return FontVariant.Light;
            if (semiBold)
                return FontVariant.SemiBold;
            if (bold)
                return FontVariant.Bold;
            if (black)
                return FontVariant.Black;
            return FontVariant.Regular;
        }

        public static string GetBaseFontName(string fontName)
        {
            // ensures match at end
            fontName += " ";

            // Each style word is replaced by one space so its neighbours stay separated. For
            // example, "Arial Bold Italic " becomes "Arial Italic " and then "Arial ".
            // string.Replace here is case-sensitive, unlike the matching in GetFontVariant.
            foreach (string style in new string[]
            {
                " Thin ",
                " ExtraLight ", " Extra Light ",
                " Light ",
                " SemiBold ", " Semi Bold ",
                " Regular ",
                " Bold ",
                " Black ",
                " Italic "
            })
                fontName = fontName.Replace(style, " ");

            // These patterns have no trailing space, so "Arial (TrueType) " becomes "Arial  " with
            // two spaces.
            foreach (string suffix in new string[]
            {
                " (OpenType)",
                " (TrueType)",
                " (FreeType)"
            })
                fontName = fontName.Replace(suffix, " ");

            // The result is not trimmed and keeps the trailing space added above.
            return fontName;
        }
    }
}
