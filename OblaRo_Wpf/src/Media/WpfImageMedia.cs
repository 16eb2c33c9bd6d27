using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Spatial;
using OblaRo.Threading;
using Color = OblaRo.Drawing.Color;
using MediaBrush = OblaRo.Drawing.MediaBrush;

namespace OblaRo.Media;

/// <summary>
/// An image file or document page rendered to pixels at the resolution asked for, shown in WPF
/// through a frozen bitmap that any thread may read; edits work on the pixels and renew the bitmap.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWpfImageMedia), typeof(IImageMedia))]
public class WpfImageMedia : ImageMedia, IWpfImageMedia
{
    /// <summary>
    /// The pixels of one edit, row by row.
    /// </summary>
    private sealed class PixelContext(Color[] pixels, int width, int height) : IImageContext
    {
        public Color[] Pixels { get; } = pixels;
        public int Width { get; } = width;
        public int Height { get; } = height;
        public Color GetPixel(int x, int y) => Pixels[y * Width + x];
        public Color GetPixel(int index) => Pixels[index];
        public Color[] GetAllPixels() => (Color[])Pixels.Clone();
        public void SetPixel(int index, Color color) => Pixels[index] = color;
        public void SetAllPixels(Color color)
        {
            for (var i = 0; i < Pixels.Length; i++)
                Pixels[i] = color;
        }

        public void SetAllPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void Dispose() { }
    }

    private BitmapSource? _bitmap;

    public WpfImageMedia(IImageParameters parameters, IMediaContext mediaContext)
        : base(parameters, mediaContext)
    {
    }

    protected override Task OpenInternal(IExecutionStatus status) => Task.Run(() =>
    {
        using var stream = Parameters.Source.GetImage(Parameters, DesiredVerticalResolution, status.CancellationToken)
                           ?? throw new FileNotFoundException("The image could not be read.");
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        // Copied into a bitmap of its own and frozen, so the UI thread can draw what this one read.
        var bitmap = new WriteableBitmap(new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0));
        bitmap.Freeze();
        using (SyncLock.Lock(false))
            _bitmap = bitmap;
        Resolution = new SizeI(bitmap.PixelWidth, bitmap.PixelHeight);
    }, status.CancellationToken);

    protected override Task CloseInternal()
    {
        using (SyncLock.Lock(false))
            _bitmap = null;
        return Task.CompletedTask;
    }

    public override void Save(Stream destination)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Bitmap));
        encoder.Save(destination);
    }

    /// <summary>
    /// Hands the edit the image's pixels; what it sets becomes the image.
    /// </summary>
    public override void Edit(Action<IImageContext> edit)
    {
        using (SyncLock.Lock(false))
        {
            var bitmap = Bitmap;
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = width * 4;
            var bytes = new byte[stride * height];
            bitmap.CopyPixels(bytes, stride, 0);

            var pixels = new Color[width * height];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(bytes[i * 4 + 3], bytes[i * 4 + 2], bytes[i * 4 + 1], bytes[i * 4]);

            using (var context = new PixelContext(pixels, width, height))
                edit(context);

            for (var i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                (bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) = (c.B, c.G, c.R, c.A);
            }

            var edited = BitmapSource.Create(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, bytes, stride);
            edited.Freeze();
            _bitmap = edited;
        }
    }

    /// <summary>
    /// The whole image; the media provider sets the brush's view to the source's viewport.
    /// </summary>
    public TileBrush ToWpfBrush(MediaBrush source) => new ImageBrush(Bitmap);

    private BitmapSource Bitmap => _bitmap ?? throw new InvalidOperationException("The image is not loaded.");
}
