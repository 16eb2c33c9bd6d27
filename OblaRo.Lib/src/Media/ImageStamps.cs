using System.Text;
using System.Text.Json;
using OblaRo.Drawing;
using OblaRo.Extensions;
using SkiaSharp;
using ShapeRectangle = OblaRo.Spatial.Rectangle;

namespace OblaRo.Media;

/// <summary>
/// The stamps of a PNG image. A stamp is drawn into the pixels, so every viewer shows it; the
/// pixels it covered are kept with its name in an iTXt chunk, so the stamp can be left out of a
/// render or taken off again. The sticker settings of the file sit in one more iTXt chunk, one per
/// file (as a PDF keeps them once per document).
/// </summary>
internal sealed class ImageStamps
{
    private const string StampKeyword = "OblaRoStamp";
    private const string SettingsKeyword = "ExhibitStickerSettings";
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Stamps are laid out on a page 792 units high, its width following the image's aspect (the
    /// image stamper's layout), with y growing downwards.
    /// </summary>
    private const float LayoutPageHeight = 792;

    private readonly List<Stamp> _stamps;

    private ImageStamps(byte[] image, List<Stamp> stamps, string? settings)
    {
        Image = image;
        _stamps = stamps;
        Settings = settings;
    }

    /// <summary>
    /// The image as read, with the stamps in its pixels.
    /// </summary>
    public byte[] Image { get; private set; }

    /// <summary>
    /// The serialized sticker settings, or null.
    /// </summary>
    public string? Settings { get; set; }

    public bool Has(string name) => _stamps.Any(s => s.Name == name);

    /// <summary>
    /// Reads the stamps from the image's iTXt chunks; an image that is not a PNG has none.
    /// </summary>
    public static ImageStamps Read(byte[] image)
    {
        var stamps = new List<Stamp>();
        string? settings = null;
        foreach (var (type, data) in ReadChunks(image))
        {
            if (type != "iTXt" || !TryReadText(data, out var keyword, out var text))
                continue;
            if (keyword == StampKeyword)
                stamps.Add(JsonSerializer.Deserialize<Stamp>(text)!);
            else if (keyword == SettingsKeyword)
                settings = text;
        }
        return new ImageStamps(image, stamps, settings);
    }

    /// <summary>
    /// Puts back the pixels under each stamp with the name ("*" for all), newest first, and
    /// forgets those stamps. Returns false when no stamp has the name.
    /// </summary>
    public bool Remove(string name)
    {
        var removed = _stamps.Where(s => name == "*" || s.Name == name).ToList();
        if (removed.Count == 0)
            return false;

        using var bitmap = SKBitmap.Decode(Image);
        using (var canvas = new SKCanvas(bitmap))
        {
            for (var i = removed.Count - 1; i >= 0; i--)
            {
                using var patch = SKBitmap.Decode(Convert.FromBase64String(removed[i].Pixels));
                canvas.DrawBitmap(patch, removed[i].X, removed[i].Y);
            }
        }
        _stamps.RemoveAll(removed.Contains);
        Image = Encode(bitmap);
        return true;
    }

    /// <summary>
    /// Draws the drawing (an exhibit sticker: a filled, stroked, optionally rounded box with text
    /// children) into the pixels and keeps what it covered under the name.
    /// </summary>
    public void Add(CanvasDrawing drawing, string name)
    {
        using var bitmap = SKBitmap.Decode(Image);
        var scale = bitmap.Height / LayoutPageHeight;
        var b = drawing.Bounds;
        var margin = ((drawing.Style as StrokedStyle)?.Stroke?.Thickness ?? 0) / 2 + 1;
        var area = SKRectI.Ceiling(new SKRect((b.Left - margin) * scale, (b.Top - margin) * scale,
            (b.Right + margin) * scale, (b.Bottom + margin) * scale), true);
        area.Intersect(new SKRectI(0, 0, bitmap.Width, bitmap.Height));

        using (var patch = new SKBitmap())
        {
            if (!area.IsEmpty && bitmap.ExtractSubset(patch, area))
                _stamps.Add(new Stamp { Name = name, X = area.Left, Y = area.Top, Pixels = Convert.ToBase64String(Encode(patch)) });
        }

        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Scale(scale);
            DrawBox(canvas, drawing, b);
            foreach (var text in drawing.Descendants.OfType<TextDrawing>().Where(t => t.IsVisible && !string.IsNullOrEmpty(t.Text)))
                DrawText(canvas, text);
        }
        Image = Encode(bitmap);
    }

    /// <summary>
    /// The image as a PNG carrying the stamps and settings.
    /// </summary>
    public byte[] ToPng()
    {
        var png = IsPng(Image) ? Image : Encode(SKBitmap.Decode(Image));
        using var output = new MemoryStream();
        output.Write(PngSignature, 0, PngSignature.Length);
        foreach (var (type, data) in ReadChunks(png))
        {
            // The stamps' chunks are written anew just before the end.
            if (type == "iTXt" && TryReadText(data, out var keyword, out _) && keyword is StampKeyword or SettingsKeyword)
                continue;
            if (type == "IEND")
            {
                foreach (var stamp in _stamps)
                    WriteChunk(output, "iTXt", TextChunk(StampKeyword, JsonSerializer.Serialize(stamp)));
                if (Settings is not null)
                    WriteChunk(output, "iTXt", TextChunk(SettingsKeyword, Settings));
            }
            WriteChunk(output, type, data);
        }
        return output.ToArray();
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static void DrawBox(SKCanvas canvas, CanvasDrawing drawing, Spatial.Extent b)
    {
        var fill = (drawing.Style as FilledStyle)?.Fill?.PredominantColor;
        var stroke = (drawing.Style as StrokedStyle)?.Stroke;
        var strokeColor = stroke?.Brush?.PredominantColor;
        var radius = drawing.Shape is ShapeRectangle r ? r.CornerRadius.Width : 0;
        var rect = new SKRect(b.Left, b.Top, b.Right, b.Bottom);

        if (fill is { } f)
        {
            using var paint = new SKPaint { Color = f.ToSKColor(), IsAntialias = true, Style = SKPaintStyle.Fill };
            canvas.DrawRoundRect(rect, radius, radius, paint);
        }
        if (strokeColor is { } c && stroke!.Thickness > 0)
        {
            using var paint = new SKPaint { Color = c.ToSKColor(), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke.Thickness };
            canvas.DrawRoundRect(rect, radius, radius, paint);
        }
    }

    private static void DrawText(SKCanvas canvas, TextDrawing text)
    {
        var format = text.Style.Format;
        if (format is null || format.FontSize <= 0)
            return;

        var style = new SKFontStyle(
            format.FontVariant.HasFlag(FontVariant.Bold) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            format.FontVariant.HasFlag(FontVariant.Italic) ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        using var typeface = SKTypeface.FromFamilyName(format.FontFamily, style);
        using var font = new SKFont(typeface, format.FontSize);
        using var paint = new SKPaint { Color = (text.Style.Fill?.PredominantColor ?? new Color(0xff, 0, 0, 0)).ToSKColor(), IsAntialias = true };
        // The label's box, where the sticker's layout places it.
        var b = text.Layout is PositionedLayout p ? text.Bounds.Translate(new Spatial.Vector(p.X, p.Y)) : text.Bounds;
        // The text box's top is at the ascent above the baseline (Skia's ascent is negative).
        var baseline = b.Top - font.Metrics.Ascent;
        var (align, x) = format.Alignment switch
        {
            Graphics.Text.TextAlign.Center => (SKTextAlign.Center, b.Left + b.Width / 2),
            Graphics.Text.TextAlign.Right => (SKTextAlign.Right, b.Right),
            _ => (SKTextAlign.Left, b.Left)
        };
        canvas.DrawText(text.Text, x, baseline, align, font, paint);
    }


    private static bool IsPng(byte[] image)
        => image.Length >= PngSignature.Length && image.Take(PngSignature.Length).SequenceEqual(PngSignature);

    private static IEnumerable<(string Type, byte[] Data)> ReadChunks(byte[] png)
    {
        if (!IsPng(png))
            yield break;
        for (var at = PngSignature.Length; at + 12 <= png.Length;)
        {
            var length = (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            var type = Encoding.ASCII.GetString(png, at + 4, 4);
            var data = new byte[length];
            Array.Copy(png, at + 8, data, 0, length);
            yield return (type, data);
            at += 12 + length;
        }
    }

    /// <summary>
    /// An uncompressed iTXt chunk: keyword, no compression, no language, UTF-8 text.
    /// </summary>
    private static byte[] TextChunk(string keyword, string text)
        => Encoding.ASCII.GetBytes(keyword).Concat(new byte[] { 0, 0, 0, 0, 0 }).Concat(Encoding.UTF8.GetBytes(text)).ToArray();

    private static bool TryReadText(byte[] data, out string keyword, out string text)
    {
        keyword = text = string.Empty;
        var end = Array.IndexOf(data, (byte)0);
        // Only the uncompressed form this class writes is read.
        if (end < 0 || end + 2 >= data.Length || data[end + 1] != 0)
            return false;
        var language = Array.IndexOf(data, (byte)0, end + 3);
        var translated = language < 0 ? -1 : Array.IndexOf(data, (byte)0, language + 1);
        if (translated < 0)
            return false;
        keyword = Encoding.ASCII.GetString(data, 0, end);
        text = Encoding.UTF8.GetString(data, translated + 1, data.Length - translated - 1);
        return true;
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        WriteBigEndian(output, (uint)data.Length);
        output.Write(typeBytes, 0, 4);
        output.Write(data, 0, data.Length);
        WriteBigEndian(output, Crc32(typeBytes.Concat(data)));
    }

    private static void WriteBigEndian(Stream output, uint value)
        => output.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);

    private static uint Crc32(IEnumerable<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc ^ 0xFFFFFFFFu;
    }

    private sealed class Stamp
    {
        public string Name { get; set; } = string.Empty;
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// The covered pixels as a base64 PNG.
        /// </summary>
        public string Pixels { get; set; } = string.Empty;
    }
}
