// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using System;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ceTe.DynamicPDF
{
    /// <summary>A font of text elements: one of the PDF standard fonts, or a system font embedded in the PDF.</summary>
    public class Font
    {
        private static readonly Lazy<bool> SystemFontsRegistered = new Lazy<bool>(() => FontFactory.RegisterDirectories() >= 0);

        private Font(string name, BaseFont baseFont)
        {
            Name = name;
            BaseFont = baseFont;
        }

        /// <summary>Gets the font's family name.</summary>
        public string Name { get; }

        internal BaseFont BaseFont { get; }

        public static Font Helvetica { get; } = Standard("Helvetica", BaseFont.HELVETICA);
        public static Font HelveticaBold { get; } = Standard("Helvetica", BaseFont.HELVETICA_BOLD);
        public static Font TimesRoman { get; } = Standard("Times", BaseFont.TIMES_ROMAN);
        public static Font TimesBold { get; } = Standard("Times", BaseFont.TIMES_BOLD);
        public static Font Courier { get; } = Standard("Courier", BaseFont.COURIER);
        public static Font CourierBold { get; } = Standard("Courier", BaseFont.COURIER_BOLD);

        /// <summary>
        /// Loads the installed font of <paramref name="font"/>'s family and style, to embed in the
        /// PDF. A font that is not installed is drawn in Helvetica (bold for a bold font).
        /// </summary>
        public static Font LoadSystemFont(System.Drawing.Font font)
        {
            var bold = font.Bold;
            var italic = font.Italic;
            var family = font.FontFamily.Name;
            if (SystemFontsRegistered.Value)
            {
                var style = bold && italic ? " bold italic" : bold ? " bold" : italic ? " italic" : string.Empty;
                foreach (var name in new[] { family + style, family })
                {
                    if (!FontFactory.IsRegistered(name))
                        continue;
                    var baseFont = FontFactory.GetFont(name, BaseFont.IDENTITY_H, BaseFont.EMBEDDED).BaseFont;
                    if (baseFont is not null)
                        return new Font(family, baseFont);
                }
            }
            return new Font(family, BaseFont.CreateFont(bold ? BaseFont.HELVETICA_BOLD : BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED));
        }

        /// <summary>Gets the width, in points, of <paramref name="text"/> at <paramref name="size"/>.</summary>
        internal float WidthOf(string text, float size) => BaseFont.GetWidthPoint(text ?? string.Empty, size);

        /// <summary>Gets the height above the baseline of the font's tallest letters at <paramref name="size"/>.</summary>
        internal float AscentOf(float size) => BaseFont.GetFontDescriptor(BaseFont.ASCENT, size);

        internal float DescentOf(float size) => -BaseFont.GetFontDescriptor(BaseFont.DESCENT, size);

        private static Font Standard(string name, string baseFontName) =>
            new Font(name, BaseFont.CreateFont(baseFontName, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED));
    }
}
