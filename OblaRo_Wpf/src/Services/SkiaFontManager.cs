using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using OblaRo.IO;
using OblaRo.Media;
using SkiaSharp;

namespace OblaRo.Services;

/// <summary>
/// Holds the typefaces of the fonts the application ships in its assets folder, so Skia drawing
/// can use them whether or not they are installed on the system.
/// </summary>
public static class SkiaFontManager
{
    private static readonly ConcurrentDictionary<(string Name, FontVariant Variant), SKTypeface> _typefaces = new();

    /// <summary>
    /// Gets the registered typefaces by font name and variant.
    /// </summary>
    public static IReadOnlyDictionary<(string Name, FontVariant Variant), SKTypeface> Typefaces => _typefaces;

    /// <summary>
    /// Loads the default and the condensed sans font in each variant; a font file the install
    /// lacks is skipped.
    /// </summary>
    public static void RegisterDefaultFonts(IAppPaths paths)
    {
        foreach (var variant in new[] { FontVariant.Regular, FontVariant.Bold, FontVariant.Italic, FontVariant.BoldItalic })
        {
            Register(paths.GetDefaultFont(variant));
            Register(paths.GetSansCondensedFont(variant));
        }
    }

    private static void Register(IFontInfo font)
    {
        if (!File.Exists(font.Path))
        {
            Log.DebugOut($"Font file not found: {font.Path}");
            return;
        }

        var typeface = SKTypeface.FromFile(font.Path);
        if (typeface is not null)
            _typefaces[(font.Name, font.Variant)] = typeface;
    }
}
