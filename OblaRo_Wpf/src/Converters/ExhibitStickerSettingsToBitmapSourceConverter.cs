/*
 * Renders a preview bitmap of an exhibit sticker for a WPF binding. Convert builds an
 * ExhibitSticker from the bound settings and fills its labels with sample values. It then draws
 * the sticker through SkiaSharp straight into the back buffer of a new WriteableBitmap at twice
 * the shape's size. The class derives from Freezable so that CanvasContext can be a dependency
 * property set from XAML. Without a context, or when the value is not settings, the result is
 * null.
 */
using OblaRo.Drawing;
using OblaRo.Spatial;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Settings;
using SkiaSharp;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vector = OblaRo.Spatial.Vector;
using OblaRo.Services;

namespace OblaRo.Converters;

public sealed class ExhibitStickerSettingsToBitmapSourceConverter : Freezable, IValueConverter
{
    public ICanvasContext CanvasContext
    {
        get => (ICanvasContext)GetValue(CanvasContextProperty);
        set => SetValue(CanvasContextProperty, value);
    }

    public static readonly DependencyProperty CanvasContextProperty =
        DependencyProperty.Register(nameof(CanvasContext), typeof(ICanvasContext),
            typeof(ExhibitStickerSettingsToBitmapSourceConverter),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        if (!(value is ExhibitStickerSettings settings) ||
            CanvasContext is not ICanvasContext canvasContext)
        {
            return null;
        }

        var canvasDrawing = new ExhibitSticker(new Rectangle(settings.Size));

        settings.CopyTo(canvasDrawing, false);

        // Fills the labels with fixed sample values such as "Case Name", together with the
        // settings' fields and the context's media provider, so the preview shows laid-out text.
        canvasDrawing.FillLabels(1, null, "Case Name", 1,
            settings.Fields, canvasContext.MediaProvider);

        Extent contentExtent = canvasDrawing.Shape.Bounds;

        // The pixel size is twice the integer extent plus one, matching the 2x scale below; a
        // 100.7 x 50 extent gives 201 x 101. Premultiplied Bgra8888 has the same layout as WPF's
        // Bgra32, so Skia can write into the bitmap's buffer directly.
        var imageInfo = new SKImageInfo((int)contentExtent.Width * 2 + 1,
            (int)contentExtent.Height * 2 + 1,
            SKColorType.Bgra8888,
            SKAlphaType.Premul);

        var target = new WriteableBitmap(imageInfo.Width, imageInfo.Height,
            96, 96, PixelFormats.Bgra32, null);

        // If the lock is not taken within 10 ms, the bitmap is returned blank.
        if (target.TryLock(TimeSpan.FromMilliseconds(10)))
        {
            try
            {
                using (SKSurface surface = SKSurface.Create(imageInfo, target.BackBuffer,
                    target.BackBufferStride))
                {
                    // Moves the content's top-left to the origin, then shifts it by the negative
                    // stroke thickness on both axes when the style has a stroke.
                    Vector offset = -contentExtent.TopLeft.ToVector();
                        
                    if (canvasDrawing.Style?.Stroke is { } stroke)
                    {
                        offset.Translate(-stroke.Thickness, -stroke.Thickness);
                    }

                    surface.Canvas.SetMatrix(new ScaleTranslateMatrix(
                        new Vector(2), offset));

                    surface.Canvas.Draw(canvasDrawing, new()
                    {
                        ForceAll = true,
                        ApplyTextLayoutOffset = false
                    });
                }

                // Marks the whole bitmap dirty so WPF shows the pixels written through the back
                // buffer; Unlock in the finally block runs even if drawing throws.
                target.AddDirtyRect(new(0, 0, imageInfo.Width, imageInfo.Height));
            }
            finally
            {
                target.Unlock();
            }
        }

        return target;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Freezable calls this to create new instances when it clones the converter.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new ExhibitStickerSettingsToBitmapSourceConverter();
    }
}
