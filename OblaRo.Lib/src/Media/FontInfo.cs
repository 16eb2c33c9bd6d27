/*
 * A font record holding a name, a file path and a variant. Both strings start empty, and the
 * constructor leaves Path empty when no path is passed.
 */
namespace OblaRo.Media
{
    public class FontInfo : IFontInfo
    {
        public FontInfo()
        {
        }

        public FontInfo(string name, FontVariant variant, string? path = null)
        {
            Name = name;
            Variant = variant;
            if (path != null)
                Path = path;
        }

        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public FontVariant Variant { get; set; }
    }
}
