using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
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
    /// Resolves one view model per writer; DisposeAsyncCore unregisters it and clears its content.
    /// </summary>
    public ImageWriter(Func<IImageWriterViewModel> imageModel, Lazy<IImageWriterContext> imageWriterContext, Lazy<IOblaRoContext> oblaRoContext): base(oblaRoContext)
    {
        ViewModel = imageModel();
        _imageWriterContext = imageWriterContext;
        
        var barcodeFont = Application.Current.Resources["OblaRo.FontFamily.Barcode"] as FontFamily;
        BarcodeTypeface = new Typeface(barcodeFont, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
     
        // local settings
        Settings = new ImageWriterSettings();
        // Settings start from defaults; an empty Aspect means clipped 16:9 output (see
        // GetMediaDrawings).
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
        return Write(record, path, new Extent(1, 1), status);
    }
    
    // end-to-end rendering
    public async Task Write(IMediaRecord record, string path, Extent normalizedLayoutRange, IExecutionStatus status)
    {
        // Without a hold on the open case there is nothing to render, so the write is reported as
        // cancelled.
        if (OblaRoContext.Case.TryHold(out var caseContext) is false)
            throw new OperationCanceledException();

        // The hold is released only after the dispatched render finishes, so the case stays held
        // for the whole capture.
        using (caseContext)
        {
            // Rendering runs on the image writer's own dispatcher thread, not the caller's.
            await ImageWriterContext.Dispatcher.InvokeAsyncChecked(() => WriteInternal(record, path, normalizedLayoutRange, caseContext, status));
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        ImageWriterContext.UnregisterViewModel(ViewModel);
        ViewModel.Content = null;
    }
    #endregion Public Methods
    
    private readonly Lazy<IImageWriterContext> _imageWriterContext;
    public IImageWriterContext ImageWriterContext => _imageWriterContext.Value;

    private async Task<IReadOnlyArray<ImageDrawing>> GetMediaDrawings(IMediaRecord record, float canvasHeight, Extent normalizedLayoutRange, ICanvasViewModel model, IExecutionStatus status)
    {
        // An empty Aspect selects 16:9 and asks the renderer for a clipped capture. Width follows
        // height, e.g. 1080 * 16/9 = 1920.
        var isClipped = Settings.Aspect.IsEmpty;
        var aspect = isClipped ? Aspect.Ratio16x9 : Settings.Aspect;
        var width = canvasHeight * aspect.Ratio;
        var size = new Size(width, canvasHeight);
        model.AvailableSize = size;
            
        // verify renderer if we need to draw
        var renderer = model.Content.Renderer as IWindowsCanvasRenderer;
        Guard.IsNotNull(renderer, nameof(renderer), LogLevel.Error);

        // create a new presentation (we only need one item for this model - all clips are just snapshots of the media)
        await model.Content.ShowMedia(record, false, Transition.None);

        // Only a range other than the full (0, 0, 1, 1) replaces the layout, and that costs an
        // extra 100 ms for transforms to apply.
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
        // Repeats until the renderer yields at least one drawing; cancellation through status is
        // the only other exit.
        do
        {
            status.ThrowIfCancellationRequested();
            content = renderer.Capture(false, isClipped, false);
        } while (content.Count is 0);

        // Cached visuals are dropped once captured, so the next record is drawn fresh.
        renderer.Visual.CacheContext.InvalidateCache();
        return content;
    }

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
            var hs = 8;
            // Top labels sit just above the canvas top, clamped at 0; bottom labels start at the
            // canvas bottom.
            var mt = Math.Max(0, canvasBounds.Top - th);
            var mb = canvasBounds.Bottom;
            var ml = Math.Max(0, canvasBounds.Center.X - tw);
            // Right labels keep an 8-unit inset, e.g. Right 1920, text width 200 gives x = 1712.
            var mr = Math.Max(0, canvasBounds.Right - tw - hs);
            // An unlisted position yields (0, 0).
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
