/*
 * Renders a media record to an image file. Write holds the case and runs WriteInternal on the
 * image writer context's dispatcher. WriteInternal registers the view model, sizes the canvas and
 * gets the media drawings from GetMediaDrawings, which shows the record and captures the
 * renderer's drawings. It then draws the record's labels above and below the media on a
 * background, renders that to a bitmap and encodes it by the path's extension. Disposal
 * unregisters the view model from the context and clears its content.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using Point = System.Windows.Point;
using Size = OblaRo.Spatial.Size;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Windows.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImageWriter))]
public partial class ImageWriter: ServiceBase, IImageWriter
{
    #region Public Constructors

    /// <summary>
    /// The view model is built at once from the factory, while the writer context stays lazy and is
    /// resolved on first use through ImageWriterContext.
    /// </summary>
    public ImageWriter(Func<IImageWriterViewModel> imageModel, Lazy<IImageWriterContext> imageWriterContext, Lazy<IOblaRoContext> oblaRoContext): base(oblaRoContext)
    {
        ViewModel = imageModel();
        _imageWriterContext = imageWriterContext;
        
        var barcodeFont = Application.Current.Resources["OblaRo.FontFamily.Barcode"] as FontFamily;
        BarcodeTypeface = new Typeface(barcodeFont, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
     
        // local settings
        Settings = new ImageWriterSettings();
        // Defaults are filled in so that writes without explicit settings still have a scale,
        // aspect, colours and labels to use.
        Settings.SetDefaults();
    }

    #endregion Public Constructors

    #region Protected Properties

    protected IImageWriterViewModel ViewModel { get; }
    protected Typeface BarcodeTypeface { get; }
    #endregion Protected Properties

    #region Public Properties
    
    public ImageWriterSettings Settings { get; }
    #endregion Public Properties

    #region Public Methods
    
    // overload with defaults
    public Task Write(IMediaRecord record, string path, IExecutionStatus status)
    {
        // Passes Extent(1, 1) as the layout range. GetMediaDrawings skips the range layout only
        // for X 0, Y 0, width 1 and height 1.
        return Write(record, path, new Extent(1, 1), status);
    }

    // overload with explicit settings: they replace this writer's settings for this and later writes
    public Task Write(IMediaRecord record, string path, ImageWriterSettings settings, IExecutionStatus status)
    {
        settings.CopyTo(Settings);
        return Write(record, path, status);
    }
    
    // end-to-end rendering
    public async Task Write(IMediaRecord record, string path, Extent normalizedLayoutRange, IExecutionStatus status)
    {
        // If the case cannot be held, the write stops before any rendering. The held context is
        // disposed only after the dispatcher work finishes, so the case stays held while
        // WriteInternal reads its CaseName.
        if (OblaRoContext.Case.TryHold(out var caseContext) is false)
            throw new OperationCanceledException();

        using (caseContext)
        {
            // The view model and the WPF visuals are created and used on the context dispatcher's
            // thread, not on the caller's.
            await ImageWriterContext.Dispatcher.InvokeAsyncChecked(() => WriteInternal(record, path, normalizedLayoutRange, caseContext, status));
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        // Runs after base disposal, so the shared context no longer hosts this writer's view model
        // or its shown content.
        ImageWriterContext.UnregisterViewModel(ViewModel);
        ViewModel.Content = null;
    }
    #endregion Public Methods
    
    private readonly Lazy<IImageWriterContext> _imageWriterContext;
    public IImageWriterContext ImageWriterContext => _imageWriterContext.Value;

    private async Task<IReadOnlyArray<ImageDrawing>> GetMediaDrawings(IMediaRecord record, float canvasHeight, Extent normalizedLayoutRange, ICanvasViewModel model, IExecutionStatus status)
    {
        // An empty aspect means a clipped capture on a 16:9 canvas. For example, canvasHeight 1080
        // gives a width of 1080 × 16/9 = 1920.
        var isClipped = Settings.Aspect.IsEmpty;
        var aspect = isClipped ? Aspect.Ratio16x9 : Settings.Aspect;
        var width = canvasHeight * aspect.Ratio;
        var size = new Size(width, canvasHeight);
        model.AvailableSize = size;
            
        // verify renderer if we need to draw
        var renderer = model.Content.Renderer as IWpfCanvasRenderer;
        // The capture below needs a WPF canvas renderer. Any other renderer is rejected here,
        // before media is shown.
        Guard.IsNotNull(renderer, nameof(renderer), LogLevel.Error);

        // create a new presentation (we only need one item for this model - all clips are just snapshots of the media)
        await model.Content.ShowMedia(record, false, Transition.None);

        // Any range other than the full one switches the media container to a RangeLayout and
        // updates its transforms. It then waits 100 ms so the new layout can apply before capture.
        if (normalizedLayoutRange.X.IsEquivalent(0) is false
            || normalizedLayoutRange.Y.IsEquivalent(0) is false
            || normalizedLayoutRange.Width.IsEquivalent(1) is false
            || normalizedLayoutRange.Height.IsEquivalent(1) is false)
        {
            model.Content.ActiveCanvas.MediaContainer.Layout = new RangeLayout(normalizedLayoutRange);
            model.Content.ActiveCanvas.UpdateTransforms();
            await Task.Delay(100);
        }

        status.ThrowIfCancellationRequested();
        // this is a BAD wait time, but it does work
        // we gotta see if we can do better - almost like we need a notification when the UI renderer is done rendering
        await Task.Delay(100);

        // await this frame being processed by the renderer 
        
        IReadOnlyArray<ImageDrawing> content;
        // Capture is repeated until it returns at least one drawing. The loop ends only on a
        // non-empty result, on cancellation through status, or on an exception.
        do
        {
            status.ThrowIfCancellationRequested();
            content = await renderer.Capture(false, isClipped, false);
        } while (content.Count is 0);

        // The renderer's cache is cleared after each capture, so the next write of this view model
        // does not reuse this frame.
        renderer.Visual.CacheContext.InvalidateCache();
        return content;
    }

    /// <summary>
    /// Runs on the image writer's dispatcher: captures the record's media at the settings' scale,
    /// puts the labels above and below it on the background colour and encodes the image by the
    /// path's extension (PNG where the extension names no other format).
    /// </summary>
    private async Task WriteInternal(IMediaRecord record, string path, Extent normalizedLayoutRange, ICaseContext caseContext, IExecutionStatus status)
    {
        ImageWriterContext.RegisterViewModel(ViewModel);

        // The canvas height scales with the settings. For example, a context height of 1080 with
        // Scale 2 gives 2160.
        var canvasHeight = ImageWriterContext.Size.Height * Settings.Scale;
        var drawings = await GetMediaDrawings(record, canvasHeight, normalizedLayoutRange, ViewModel, status);
        // The drawings' rectangles are merged into one union. Aggregate without a seed needs at
        // least one item, which the capture loop guarantees.
        var mediaRect = drawings.Select(d => d.Rect).Aggregate(Rect.Union);

        var labelBrush = new System.Windows.Media.SolidColorBrush(Settings.LabelColor.ToWpfColor());
        // Each label field's value is read with the case name. Fields with empty values are
        // dropped, and barcode values are formatted in the barcode typeface.
        var labels = Settings.Labels
            .Select(f => (Field: f, Value: f.GetValue(record, 1, caseContext.CaseName, out var isBarcode), IsBarcode: isBarcode))
            .Where(l => l.Value.Length > 0)
            .Select(l => new LabelText(l.Field, FormatLabel(l.Value, l.Field, l.IsBarcode, labelBrush)))
            .ToList();

        // Top labels take room above the media, bottom labels below it.
        var topHeight = labels.Where(l => IsTop(l.Field.Position)).Select(l => l.Text.Height).DefaultIfEmpty(0).Max();
        // Each band is as tall as its tallest label, or 0 if it has none. For example, top labels
        // 20 and 30 high give a topHeight of 30.
        var bottomHeight = labels.Where(l => !IsTop(l.Field.Position)).Select(l => l.Text.Height).DefaultIfEmpty(0).Max();
        // The media area in output pixels starts below the top band. Label offsets are measured
        // against it.
        var canvasBounds = new Extent(0, (float)topHeight, (float)mediaRect.Width, (float)mediaRect.Height);
        var imageWidth = (int)Math.Ceiling(mediaRect.Width);
        // For example, 1920 × 1080 media with a top band of 30 and a bottom band of 24 makes a
        // 1920 × 1134 image.
        var imageHeight = (int)Math.Ceiling(topHeight + mediaRect.Height + bottomHeight);

        status.ThrowIfCancellationRequested();

        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(new System.Windows.Media.SolidColorBrush(Settings.BackgroundColor.ToWpfColor()), null, new Rect(0, 0, imageWidth, imageHeight));
            // Moves the union's corner to (0, topHeight). For example, mediaRect at (10, 5) with
            // topHeight 30 shifts by (-10, 25).
            ctx.PushTransform(new TranslateTransform(-mediaRect.X, topHeight - mediaRect.Y));
            foreach (var drawing in drawings)
                ctx.DrawDrawing(drawing);
            ctx.Pop();

            // Labels are drawn after Pop, so their offsets are in image pixels and are not shifted
            // with the media.
            foreach (var label in labels)
                ctx.DrawText(label.Text, label.GetOffset(canvasBounds));
        }

        // At 96 DPI one device-independent unit is one pixel, so the sizes above map directly to
        // pixels.
        var bitmap = new RenderTargetBitmap(imageWidth, imageHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        // The extension is matched case-insensitively, so ".JPG" and ".jpg" both pick JPEG.
        BitmapEncoder encoder = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // File.Create overwrites an existing file at the path.
        using (var stream = System.IO.File.Create(path))
            encoder.Save(stream);
    }

    private FormattedText FormatLabel(string value, LabelField field, bool isBarcode, System.Windows.Media.Brush brush)
    {
        var text = field.TextStyle.Format.FormatText(value, brush, 1);
        if (isBarcode)
        {
            // Barcodes are drawn 1.2 times the style's size in the barcode typeface, as printed.
            text.SetFontSize(field.TextStyle.Format.FontSize * 1.2);
            text.SetFontTypeface(BarcodeTypeface);
        }

        return text;
    }

    /// <summary>
    /// Every position other than the three top ones counts as bottom, including values outside the
    /// listed ones.
    /// </summary>
    private static bool IsTop(LabelPosition position)
        => position is LabelPosition.TopLeft or LabelPosition.TopCenter or LabelPosition.TopRight;

    private struct LabelText
    {
        public LabelText(LabelField field, FormattedText text)
        {
            Field = field;
            Text = text;
        }
            
        public Point GetOffset(Extent canvasBounds)
        {
            // verify position is within the render frame bounds
            var tw = Text.Width;
            var th = Text.Height;
            // hs is an 8-unit inset from the left and right edges. mt places the label's bottom at
            // the media's top, never above 0. mb places bottom labels at the media's bottom. For
            // example, with width 1920, top 30, tw 200 and th 30: mt 0, ml 860, mr 1712. Any
            // unlisted position yields (0, 0).
            var hs = 8;
            var mt = Math.Max(0, canvasBounds.Top - th);
            var mb = canvasBounds.Bottom;
            var ml = Math.Max(0, canvasBounds.Center.X - tw / 2);
            var mr = Math.Max(0, canvasBounds.Right - tw - hs);
            return Field.Position switch
            {
                LabelPosition.TopLeft => new Point(hs, mt),
                LabelPosition.TopCenter => new Point(ml, mt),
                LabelPosition.TopRight => new Point(mr, mt),
                LabelPosition.BottomLeft => new Point(hs, mb),
                LabelPosition.BottomCenter => new Point(ml, mb),
                LabelPosition.BottomRight => new Point(mr, mb),
                _ => default
            };

        }

        public FormattedText Text { get; }
        public LabelField Field { get; }
    }
}
