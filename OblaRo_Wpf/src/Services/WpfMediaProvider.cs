/*
 * Converts the platform-neutral drawing model (drawings, brushes, strokes, shapes, effects and
 * transforms) into WPF objects, and supplies audiovisual encoders, players and waveform providers
 * through injected factories. Each public GetPlatform* method holds a reference on the owning
 * drawing while it works. It then asks the source object for a cached platform instance, and a
 * Create* callback builds one when none is cached. The result is frozen unless media brushes are
 * involved; in that case it is built on the canvas context's dispatcher and left unfrozen.
 * CreatePlatformDrawing calls back into the brush, stroke and shape getters, so one drawing
 * conversion walks fill, stroke and geometry in that order. Image brushes are rebuilt when their
 * cached source no longer matches the media aspect ratio or the needed output resolution.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using SysDraw = System.Windows.Media;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = OblaRo.Drawing.SolidColorBrush;
using Effect = System.Windows.Media.Effects.Effect;
using BlurEffect = OblaRo.Drawing.Effects.BlurEffect;
using DropShadowEffect = OblaRo.Drawing.Effects.DropShadowEffect;
using WpfEffects = System.Windows.Media.Effects;
using WpfPoint = System.Windows.Point;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;
using OblaRo.Windows.Extensions;

namespace OblaRo.Services
{
    /// <summary>
    /// The WPF media provider implementation.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton,
        typeof(IWpfMediaProvider),
        typeof(IMediaProvider),
        typeof(IDrawingProvider),
        typeof(IDocumentProvider),
        typeof(IAudiovisualProvider),
        typeof(ITextMetricsProvider))]
    public class WpfMediaProvider : MediaProvider, IWpfMediaProvider
    {
        #region Private fields

        /// <summary>
        /// Used by GetAudiovisualPlayer, which passes it either the stored native settings or
        /// freshly defaulted ones, together with the caller's dispatcher.
        /// </summary>
        private readonly Func<NativePlayerSettings, IDispatcher, IWpfAudiovisualPlayer> _nativePlayerFactory;
        /// <summary>
        /// Invoked on every GetWaveformProvider call, so each caller receives its own provider
        /// instance.
        /// </summary>
        private readonly Func<IFFmpegWaveformProvider> _ffMpegWaveformProviderFactory;
        /// <summary>
        /// Builds an encoder from FFmpeg settings, which are either read from the app settings or
        /// created with defaults when none of that type are stored.
        /// </summary>
        private readonly Func<FFmpegEncoderSettings, IFFmpegAudiovisualEncoder> _ffMpegEncoderFactory;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize a new instance.
        /// </summary>
        public WpfMediaProvider(
            Func<string, ITiffPage> tiffPageFactory,
            Func<IPdfDocument, int, IPdfPage> pdfPageFactory,
            Func<string, IPdfDocument> pdfDocumentFactory,
            Func<string, IWordDocument> wordDocumentFactory,
            Func<string, IImageFile> imageFileFactory,
            Func<string, IAudiovisualFile> audioVisualFileFactory,
            Func<IImageParameters, IImageMedia> imageFactory,
            Func<IAudiovisualParameters, IAudiovisualMedia> audioVisualFactory,
            Func<NativePlayerSettings, IDispatcher, IWpfAudiovisualPlayer> nativePlayerFactory,
            Func<IFFmpegWaveformProvider> ffMpegWaveformProviderFactory,
            Func<FFmpegEncoderSettings, IFFmpegAudiovisualEncoder> ffMpegEncoderFactory,
            IWorkList workList,
            Lazy<INavigationService> navigationService,
            Lazy<ICommandManager> commandManager,
            Lazy<IMediaContext> mediaContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(
                  tiffPageFactory,
                  pdfPageFactory,
                  pdfDocumentFactory,
                  wordDocumentFactory,
                  audioVisualFileFactory,
                  imageFileFactory,
                  imageFactory,
                  audioVisualFactory,
                  workList,
                  navigationService,
                  commandManager,
                  mediaContext,
                  oblaRoContext)
        {
            // Only these three factories are kept by this class; every other dependency is handed
            // to the MediaProvider base constructor.
            _nativePlayerFactory = nativePlayerFactory;
            _ffMpegWaveformProviderFactory = ffMpegWaveformProviderFactory;
            _ffMpegEncoderFactory = ffMpegEncoderFactory;
        }

        #endregion

        #region ITextMetricsProvider members

        /// <inheritdoc/>
        public override TextMetrics GetTextMetrics(string text, ITextFormat format)
        {
            // Measurement is delegated to the format itself, with a fixed factor of 1 passed as
            // the second argument.
            return format.GetTextMetrics(text, 1d);
        }

        #endregion

        #region IAudiovisualProvider members

        /// <inheritdoc/>
        public override IAudiovisualEncoder GetAudiovisualEncoder()
        {
            // The `as` cast yields null when the stored encoder settings are missing or are not
            // FFmpeg settings, and that case falls through to defaults below.
            var settings = OblaRoContext.AppSettings.Audiovisuals.EncoderSettings as FFmpegEncoderSettings;
            if (settings != null)
            {
                return _ffMpegEncoderFactory(settings);
            }

            // The defaulted settings are created anew on each call and are not written back to the
            // app settings.
            settings = new FFmpegEncoderSettings();
            settings.SetDefaults();
            return _ffMpegEncoderFactory(settings);
        }

        /// <inheritdoc/>
        public override IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher)
        {
            // Player settings are re-read from the app settings on every request, so a change
            // applies to the next player that is created.
            var playerSettings = OblaRoContext.AppSettings.Audiovisuals.PlayerSettings;
            // Path.GetDirectoryName returns an empty string for a bare file name and null for a
            // null path or a root, so "clip.mp4" throws here while a path such as
            // "C:\media\clip.mp4" passes with "C:\media".
            var directory = Path.GetDirectoryName(info.Path);
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("No input path specified.");
            }

            // The rebuilt path appears only in the log message; the player factory itself receives
            // just the settings and the dispatcher.
            var fullPath = Path.Combine(directory, Path.GetFileName(info.Path));
            // Uses the same fallback rule as the encoder: stored native settings are used when
            // they have that type, otherwise fresh defaults are used, and only the stored-settings
            // path writes a log entry.
            var nativePlayerSettings = playerSettings as NativePlayerSettings;
            if (nativePlayerSettings != null)
            {
                Log.Info($"Using native AV player for media: {fullPath}");
                return _nativePlayerFactory(nativePlayerSettings, dispatcher);
            }

            nativePlayerSettings = new NativePlayerSettings();
            nativePlayerSettings.SetDefaults();
            return _nativePlayerFactory(nativePlayerSettings, dispatcher);
        }

        /// <inheritdoc/>
        public override IWaveformProvider GetWaveformProvider()
        {
            return _ffMpegWaveformProviderFactory();
        }

        #endregion

        #region IDrawingProvider members

        /// <inheritdoc/>
        public override object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext)
        {
            // Forwards to the explicit IWpfMediaProvider implementation so that both interfaces
            // share one conversion path; the WPF Drawing is returned as object.
            return ((IWpfMediaProvider)this).GetPlatformDrawing(drawing, canvasContext);
        }

        #endregion

        #region IWpfMediaProvider members

        /// <inheritdoc/>
        public Transform GetPlatformTransform(
            ITransformationMatrix transform,
            ICanvasContext canvasContext)
        {
            // A null matrix maps to Transform.Identity. FreezeChecked skips an instance that is
            // already frozen and freezes a new one unless IsAllowedToFreeze rejects the source.
            var platformTransform = transform?.ToWpfTransform()
                                    ?? Transform.Identity;
            return FreezeChecked(transform, platformTransform);
        }

        /// <inheritdoc/>
        public Effect GetPlatformEffect(Drawing.Effects.Effect effect, ICanvasContext canvasContext)
        {
            // The platform effect is cached on the model effect, and CreatePlatformEffect runs
            // only when nothing is cached. A null effect collapses to false through `?? false` and
            // yields null.
            if (!(effect?.TryGetPlatformInstance<Effect>(out var platformEffect,
                    (e, p) => CreatePlatformEffect(e))
                    ?? false))
            {
                return null;
            }

            return FreezeChecked(effect, platformEffect);
        }

        /// <summary>
        /// Returns null for a null drawing or when no reference can be held. Otherwise the
        /// reference stays held for the whole conversion and is released by the using block on
        /// every exit path.
        /// </summary>
        System.Windows.Media.Drawing IWpfMediaProvider.GetPlatformDrawing(
            CanvasDrawing drawing,
            ICanvasContext canvasContext)
        {
            System.Windows.Media.Drawing instance = null;
            if (drawing == null
                || !drawing.TryHoldReferenceIfAny(out var reference))
            {
                return null;
            }

            using (reference)
            {
                // Drawings whose fill is a MediaBrush are not frozen, and an unfrozen WPF
                // Freezable can be used only on the thread that created it. For that reason lookup
                // and creation run on the canvas context's dispatcher in this case.
                if (!IsAllowedToFreeze(drawing))
                {
                    return canvasContext.Dispatcher.InvokeChecked(
                        () =>
                        {
                            if (!(drawing?.TryGetPlatformInstance<System.Windows.Media.Drawing>(
                                  out instance,
                                  (d, p) => CreatePlatformDrawing(d, canvasContext))
                                  ?? false))
                            {
                                return null;
                            }

                            return instance;
                        });
                }

                // Freezable drawings are built on the calling thread and then frozen, which lets
                // the cached instance be shared across threads.
                if (!(drawing?.TryGetPlatformInstance<System.Windows.Media.Drawing>(
                      out instance,
                      (d, p) => CreatePlatformDrawing(d, canvasContext))
                      ?? false))
                {
                    return null;
                }

                return FreezeChecked(drawing, instance);
            }
        }

        /// <inheritdoc/>
        public Brush GetPlatformBrush(Drawing.Brush brush, CanvasDrawing owner, ICanvasContext canvasContext)
        {
            // Both a brush and an owning drawing are required, and the owner's reference is held
            // so it stays alive while its brush is converted.
            Brush instance = null;
            if (brush == null
                || owner == null
                || !owner.TryHoldReferenceIfAny(out var reference))
            {
                return null;
            }

            using (reference)
            {
                // Media may release during the course of this method, so we hold a temporary reference
                IDisposable brushReference = null;
                // Only media brushes hold their own reference; for any other brush, brushReference
                // stays null and the finally block does nothing.
                if (brush is MediaBrush && !brush.TryHoldReferenceIfAny(out brushReference))
                {
                    return null;
                }

                try
                {
                    // Media brushes are never frozen, so their lookup and creation go through the
                    // dispatcher, while other brushes are built here and frozen.
                    if (!IsAllowedToFreeze(brush))
                    {
                        return canvasContext.Dispatcher.InvokeChecked(
                            () => GetPlatformBrushInternal(brush, owner));
                    }

                    instance = GetPlatformBrushInternal(brush, owner);
                    return FreezeChecked(brush, instance);
                }
                finally
                {
                    // Releases the brush's temporary reference on every exit path, including the
                    // early dispatcher return.
                    brushReference?.Dispose();
                }
            }
        }

        /// <inheritdoc/>
        public Pen GetPlatformStroke(Stroke stroke, CanvasDrawing owner, ICanvasContext canvasContext)
        {
            // Follows the same structure as GetPlatformBrush. The resulting pen is cached on the
            // stroke model and built by CreatePlatformStroke on a miss.
            Pen instance = null;
            if (stroke == null
                || owner == null
                || !owner.TryHoldReferenceIfAny(out var reference))
            {
                return null;
            }

            using (reference)
            {
                // The stroke passes through the IsAllowedToFreeze rule; when that rule rejects it,
                // the pen is created on the dispatcher thread and left unfrozen.
                if (!IsAllowedToFreeze(stroke))
                {
                    return canvasContext.Dispatcher.InvokeChecked(
                        () =>
                        {
                            if (!stroke.TryGetPlatformInstance(
                                  out instance,
                                  (s, p) => CreatePlatformStroke(s, owner, canvasContext)))
                            {
                                return null;
                            }

                            return instance;
                        });
                }

                // The null-conditional form here leads to the same null result that the guard at
                // the top already gives for a null stroke.
                if (!stroke?.TryGetPlatformInstance(out instance,
                     (s, p) => CreatePlatformStroke(s, owner, canvasContext))
                     ?? false)
                {
                    return null;
                }

                return FreezeChecked(stroke, instance);
            }
        }

        /// <inheritdoc/>
        public Geometry GetPlatformShape(Shape shape, CanvasDrawing owner, ICanvasContext canvasContext)
        {
            // Follows the same structure for geometry. The creation callback passes the captured
            // shape rather than its own first argument, and both refer to the same object.
            Geometry instance = null;
            if (shape == null
                || owner == null
                || !owner.TryHoldReferenceIfAny(out var reference))
            {
                return null;
            }

            using (reference)
            {
                if (!IsAllowedToFreeze(shape))
                {
                    return canvasContext.Dispatcher.InvokeChecked(
                        () =>
                        {
                            if (!shape.TryGetPlatformInstance(
                                   out instance,
                                   (s, p) => CreatePlatformShape(shape, owner, canvasContext)))
                            {
                                return null;
                            }

                            return instance;
                        });
                }

                if (!shape?.TryGetPlatformInstance(out instance,
                     (s, p) => CreatePlatformShape(shape, owner, canvasContext))
                     ?? false)
                {
                    return null;
                }

                return FreezeChecked(shape, instance);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reuses the brush's cached WPF instance when it is still good enough, and otherwise
        /// creates a new one, passing the old instance along as "previous".
        /// </summary>
        private Brush GetPlatformBrushInternal(Drawing.Brush brush, CanvasDrawing owner)
        {
            if (brush.TryGetPlatformInstance<Brush>(out var platformBrush))
            {
                // The cached source is checked only for an image-media brush on an annotated
                // drawing; any other cached brush is returned as it is.
                if (owner is AnnotatedDrawing annotation && brush is MediaBrush mediaBrush
                    && mediaBrush?.Media is IWpfImageMedia)
                {
                    // The media's aspect ratio is compared with the cached source size. For
                    // example, media at 16:9 (about 1.778) accepts a 1920x1080 source but rejects
                    // a 1080x1080 one (1.0), since the allowed offset is 0.1.
                    var videoAspect = mediaBrush.MediaSize.Aspect;
                    var imageResolution = (platformBrush as TileBrush).GetSourceSize();
                    var outputResolution = annotation.TryGetMediaResolution(out var bounds)
                                               ? bounds
                                               : default(SizeI);
                    // A blurred drawing needs more source pixels, so the output size is scaled
                    // first. For example, 1920x1080 at a ResolutionScale of 2 becomes 3840x2160
                    // before it is snapped to the nearest media resolution.
                    if (owner.Effects.OfType<BlurEffect>().Any())
                    {
                        outputResolution *= owner.CanvasContext?.ResolutionScale ?? 1f;
                    }

                    outputResolution = MediaContext.GetNearestMediaResolution(outputResolution);
                    var isValidAspectRatio = imageResolution.Aspect.IsEquivalent(
                        videoAspect,
                        Tolerance.Offset(0.1f));
                    // A source counts as sharp enough when its largest side exceeds 2500 pixels,
                    // or when it is non-empty and at least as large as the output. For example, a
                    // cached 1280x720 source fails against a 1920x1080 output.
                    var isValidResolution = imageResolution.LargestDimension > 2500
                                            || !imageResolution.IsEmpty
                                            && imageResolution.IsLargerThanOrEqual(outputResolution);
                    if (!isValidAspectRatio || !isValidResolution)
                    {
                        // The stale cached instance is dropped, and platformBrush is cleared so
                        // that the creation step below runs.
                        brush.InvalidatePlatformInstance(false);
                        platformBrush = null;
                    }
                }
            }

            // Runs both on a cache miss and after an invalidation. The callback's second argument
            // reaches CreatePlatformBrush as "previous", which lets that method reuse an existing
            // brush.
            if (platformBrush == null
                && !brush.TryGetPlatformInstance(out platformBrush,
                    (b, p) => CreatePlatformBrush(b, p, owner)))
            {
                return null;
            }

            return platformBrush;
        }

        /// <summary>
        /// Returns the same instance it was given. It never freezes objects backed by media, and
        /// otherwise freezes only when the instance is not already frozen and CanFreeze reports
        /// true.
        /// </summary>
        private static TFreezable FreezeChecked<TFreezable>(
            object source,
            TFreezable freezable)
            where TFreezable : Freezable
        {
            if (!IsAllowedToFreeze(source))
            {
                return freezable;
            }

            if (freezable != null
                && !freezable.IsFrozen
                && freezable.CanFreeze)
            {
                freezable.Freeze();
            }

            return freezable;
        }

        /// <summary>
        /// Returns false for a MediaBrush and for a CanvasDrawing whose fill is a MediaBrush. Every
        /// other object returns true, including a drawing with a solid fill, because its fill then
        /// resolves to a non-media brush or to null.
        /// </summary>
        private static bool IsAllowedToFreeze(object source)
        {
            MediaBrush videoBrush = source as MediaBrush;
            if (!(source is MediaBrush))
            {
                var drawing = source as CanvasDrawing;
                var fill = source is CanvasDrawing
                               ? drawing.GetFill()
                               : null;
                videoBrush = fill as MediaBrush;
            }

            if (videoBrush != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only blur and drop-shadow effects are mapped, with RenderingBias set to Performance;
        /// blur additionally uses a Gaussian kernel, and every other effect type yields null.
        /// </summary>
        private static Effect CreatePlatformEffect(Drawing.Effects.Effect effect)
        {
            return effect switch
            {
                BlurEffect blurEffect => new WpfEffects.BlurEffect
                {
                    Radius = blurEffect.BlurRadius,
                    RenderingBias = RenderingBias.Performance,
                    KernelType = KernelType.Gaussian
                },
                DropShadowEffect shadowEffect => new WpfEffects.DropShadowEffect
                {
                    BlurRadius = shadowEffect.BlurRadius,
                    RenderingBias = RenderingBias.Performance
                },
                _ => null
            };
        }

        /// <summary>
        /// Fill, stroke and geometry are each obtained through the public getters, so each part
        /// uses its own cache and freezing rule.
        /// </summary>
        private System.Windows.Media.Drawing CreatePlatformDrawing(CanvasDrawing drawing,
                                                ICanvasContext canvasContext)
        {
            var fill = GetPlatformBrush(drawing.GetFill(), drawing, canvasContext);
            var stroke = GetPlatformStroke(drawing.GetStroke(), drawing, canvasContext);
            var geometry = GetPlatformShape(drawing.Shape, drawing, canvasContext);
            // An arrow's geometry already contains the widened stroke outline (see
            // CreateArrowGeometry). It is therefore painted as a fill with the stroke's brush and
            // no pen, so the outline is not stroked a second time.
            if (drawing.Shape is Arrow && stroke != null)
            {
                fill = stroke.Brush;
                stroke = null;
            }

            // Any part that came back null is passed on as null, so the drawing simply omits that
            // fill, pen or geometry.
            return new System.Windows.Media.GeometryDrawing(fill, stroke, geometry);
        }

        /// <summary>
        /// Picks a geometry builder by shape type. Rounded outlines are approximated with the
        /// RoundedShapeSegments count from the presentation settings.
        /// </summary>
        private Geometry CreatePlatformShape(Shape shape,
                                             CanvasDrawing owner,
                                             ICanvasContext canvasContext)
        {
            Guard.IsNotNull(shape, nameof(shape));
            Guard.IsNotNull(owner, nameof(owner));
            var stroke = owner.GetStroke();
            var roundedShapeSegments = OblaRoContext.AppSettings.Presentation.RoundedShapeSegments;
            switch (shape)
            {
                case Arrow arrow:
                    return CreateArrowGeometry(arrow, owner, canvasContext);

                case TextBoundary textBoundary:
                {
                    // The geometry of a text boundary comes from its text metrics rather than from
                    // its points.
                    var metrics = textBoundary.GetTextMetrics();
                    return metrics.Geometry;
                }

                case Rectangle rectangle:
                    // Rectangles without rounded corners map directly to a RectangleGeometry;
                    // rounded ones are turned into a segmented closed outline.
                    if (!rectangle.HasRoundedCorners)
                    {
                        return new RectangleGeometry(shape.Bounds.ToRect());
                    }

                    var outline = rectangle.ToOutline(roundedShapeSegments);
                    return CreateStreamGeometry(outline, stroke, true, true);

                case Ellipse ellipse:
                    var ellipseOutline = ellipse.ToOutline(roundedShapeSegments);
                    return CreateStreamGeometry(ellipseOutline, stroke, true, true);

                // Polylines and lines are open paths, so they are built neither closed nor filled.
                case Polyline:
                case Line:
                    return CreateStreamGeometry(shape, stroke, false, false);

                // Polygons and triangle strips are built closed and filled; triangle strips take
                // the union-of-triangles branch in CreateStreamGeometry.
                case Polygon:
                case TriangleStrip:
                    return CreateStreamGeometry(shape, stroke, true, true);

                case Svg svg:
                    return CreateSvgGeometry(svg);

                default:
                    // An unknown shape type is logged and rendered as an empty geometry instead of
                    // raising an error.
                    Log.Warning($"Unsupported shape type: {shape.GetType().Name}");
                    return SysDraw.Geometry.Empty;
            }
        }

        /// <summary>
        /// The pen's brush goes through GetPlatformBrush, so a media brush used in a stroke follows
        /// the same reference and freezing rules as a fill.
        /// </summary>
        private System.Windows.Media.Pen CreatePlatformStroke(
            Stroke stroke,
            CanvasDrawing owner,
            ICanvasContext canvasContext)
        {
            if (stroke == null)
            {
                return null;
            }

            return new System.Windows.Media.Pen(GetPlatformBrush(stroke.Brush, owner, canvasContext),
                                 stroke.Thickness)
            {
                LineJoin = stroke.JointStyle.ToWpfPenLineJoin(),
                StartLineCap = stroke.JointStyle.ToWpfPenLineCap(),
                EndLineCap = stroke.JointStyle.ToWpfPenLineCap()
            };
        }

        /// <summary>
        /// Holds a temporary reference on media brushes while converting. The order of the switch
        /// cases matters: an image-media brush gets the image path only when its owner is an
        /// AnnotatedDrawing.
        /// </summary>
        private Brush CreatePlatformBrush(Drawing.Brush brush,
                                          object previous,
                                          CanvasDrawing owner)
        {
            Brush converted = null;
            IDisposable reference = null;
            if (brush is MediaBrush && !brush.TryHoldReferenceIfAny(out reference))
            {
                return null;
            }

            try
            {
                switch (brush)
                {
                    case SolidColorBrush solidColorBrush:
                        converted = CreateBrush(solidColorBrush, previous);
                        break;

                    case MediaBrush mediaBrush when mediaBrush.Media is IWpfImageMedia image
                                                    && owner is AnnotatedDrawing annotation:
                        converted = CreateBrush(mediaBrush, image, previous, annotation);
                        break;
                    
                    case MediaBrush mediaBrush when mediaBrush.Media is IWpfAudiovisualMedia video:
                        converted = CreateBrush(mediaBrush, video, previous);
                        break;

                    case MediaBrush mediaBrush when mediaBrush.Media == null:
                        converted = null;
                        break;

                    // Also reached by an image-media brush whose owner is not an AnnotatedDrawing,
                    // which then gets the generic ToWpfBrush conversion.
                    default:
                        converted = brush?.ToWpfBrush();
                        break;
                }
            }
            catch (Exception e)
            {
                // converted is assigned only after a builder returns, so when an exception is
                // thrown it stays null; the exception is logged instead of being passed to the
                // caller.
                Log.Handle(e, LogAspect.General, false);
            }
            finally
            {
                reference?.Dispose();
            }

            return converted;
        }

        private static System.Windows.Media.SolidColorBrush CreateBrush(Drawing.SolidColorBrush brush, object previous)
        {
            // The previous brush is reused when its color is unchanged; for example, red replaced
            // with red keeps the same WPF object, and any other color produces a new brush.
            var previousValue = previous as System.Windows.Media.SolidColorBrush;
            if (previousValue != null && previousValue.Color == brush.Color.ToWpfColor())
            {
                return previousValue;
            }

            return brush?.ToWpfBrush();
        }

        /// <summary>
        /// Decides whether the previous ImageBrush can stay or must be rebuilt from the image, and
        /// then applies the brush viewport to whichever brush results.
        /// </summary>
        private TileBrush CreateBrush(MediaBrush brush,
                                      IWpfImageMedia image,
                                      object previous,
                                      AnnotatedDrawing owner)
        {
            if (image == null)
            {
                image = brush.Media as IWpfImageMedia;
            }

            if (image == null)
            {
                return null;
            }

            var videoAspect = brush.MediaSize.Aspect;
            var imageBrush = previous as ImageBrush;

            // When previous is not an ImageBrush, the rendered size is an empty SizeI.
            var renderedResolution = imageBrush?.GetSourceSize() ?? new SizeI();
            var outputResolution = owner.TryGetMediaResolution(out var bounds)
                                       ? bounds
                                       : new SizeI();
            if (owner.Effects.OfType<BlurEffect>().Any())
            {
                outputResolution *= owner.CanvasContext?.ResolutionScale ?? 1f;
            }

            outputResolution = MediaContext.GetNearestMediaResolution(outputResolution);
            var isValidAspectRatio = renderedResolution.Aspect.IsEquivalent(
                videoAspect,
                Tolerance.Offset(0.1f));

            var actualResolution = image.Resolution;
            // An image that is no larger than the rendered source cannot add detail. For example,
            // a 1920x1080 image over a 1920x1080 rendered source counts as valid even when the
            // output is larger.
            var isOversampled = actualResolution.IsLargerThan(renderedResolution);
            var isValidResolution = renderedResolution.LargestDimension > 2500
                                    || !renderedResolution.IsEmpty
                                    && renderedResolution.IsLargerThanOrEqual(outputResolution)
                                    || !isOversampled;
            if (!isValidAspectRatio || !isValidResolution)
            {
                // Before rebuilding, the guard checks that the output area does not exceed
                // MediaMaxPixelCount; for example, 3840x2160 comes to 8,294,400 pixels.
                long outputPixelCount = outputResolution.Area;
                var maxPixelCount = OblaRoContext.AppSettings.Presentation.MediaMaxPixelCount;
                var isPixelCountValid = outputPixelCount <= maxPixelCount;
                Guard.IsTrue(isPixelCountValid);
                imageBrush = (ImageBrush)image.ToWpfBrush(brush);
            }

            var viewport = brush.Viewport.NormalizedBounds;
            // An invalid normalized viewport falls back to the unit extent, which shows the whole
            // image.
            if (!viewport.IsValid)
            {
                viewport = new Extent(0, 0, 1, 1);
            }

            // Reads the size of the brush actually in use and stores it on the model brush, then
            // maps the normalized viewport onto those source pixels.
            var actualResolution2 = imageBrush.GetSourceSize();
            brush.BrushResolution = actualResolution2;

            imageBrush.SetView(new Viewport(actualResolution2, viewport));
            return imageBrush;
        }

        /// <summary>
        /// Returns null until every part of the video has loaded, which keeps a partially loaded
        /// video from being shown.
        /// </summary>
        private static TileBrush CreateBrush(
            MediaBrush brush,
            IWpfAudiovisualMedia video,
            object previous)
        {
            if (video == null)
            {
                video = brush.Media as IWpfAudiovisualMedia;
            }

            if (!video?.Status.IsAllLoaded() ?? true)
            {
                return null;
            }

            // A previous brush is kept when it is a DrawingBrush holding a VideoDrawing, a
            // VisualBrush with a visual, or any ImageBrush; in every other case a new brush is
            // created from the video.
            switch (previous)
            {
                // Check if reusable
                case DrawingBrush drawingBrush when drawingBrush?.Drawing is VideoDrawing:
                    break;

                case VisualBrush visualBrush when visualBrush.Visual != null:
                    break;

                case ImageBrush:
                    break;

                default:
                    return video.ToWpfBrush(brush);
            }
            return previous as TileBrush;
        }

        /// <summary>
        /// Converts the shape's points to WPF points. A Rounded joint style selects smooth joins,
        /// and the shape's type selects the triangle-strip branch.
        /// </summary>
        private static Geometry CreateStreamGeometry(Shape shape,
                                                     Drawing.Stroke stroke,
                                                     bool isClosed,
                                                     bool isFilled)
        {
            return CreateStreamGeometry(
                shape.Points.SelectToArray(i => i.ToWpfPoint()),
                isClosed,
                isFilled,
                stroke?.JointStyle == StrokeJointStyle.Rounded,
                shape is TriangleStrip);
        }

        private static Geometry CreateStreamGeometry(WpfPoint[] points,
                                                     bool isClosed,
                                                     bool isFilled,
                                                     bool isRounded,
                                                     bool isTriangleStrip)
        {
            // A path needs at least two points, so smaller inputs give an empty geometry.
            if (points.Length < 2)
            {
                // Edge-case protection
                return SysDraw.Geometry.Empty;
            }

            // A strip with exactly two points skips this branch and becomes a plain path.
            if (isTriangleStrip && points.Length >= 3)
            {
                // Not supported by WPF PathGeometry, so use a convoluted workaround
                var combinedGeometry = SysDraw.Geometry.Empty;
                for (var i = 2; i < points.Length; i++)
                {
                    // Each triangle uses points[i-2] together with the next two points, swapped on
                    // odd i to keep the winding consistent. For example, four points give the
                    // triangles (0,1,2) at i=2 and (1,3,2) at i=3.
                    var secondAt = i.IsEven() ? i - 1 : i;
                    var thirdAt = i.IsEven() ? i : i - 1;
                    if (secondAt >= points.Length)
                    {
                        // Repeat the first point if the triangle strip is incomplete
                        secondAt = 0;
                    }

                    if (thirdAt >= points.Length)
                    {
                        // Repeat the first point if the triangle strip is incomplete
                        thirdAt = 0;
                    }

                    var triangleGeometry = new PathGeometry(new[]
                    {
                        new PathFigure(points[i - 2],
                            new PathSegment[]
                            {
                                new LineSegment(points[secondAt], false),
                                new LineSegment(points[thirdAt], false)
                            },
                            true)
                    });
                    // Each triangle is merged into the accumulated union, so the cost grows with
                    // every point added to the strip.
                    combinedGeometry = SysDraw.Geometry.Combine(combinedGeometry, triangleGeometry,
                        GeometryCombineMode.Union,
                        Transform.Identity);
                }

                return combinedGeometry;
            }

            // With the Nonzero fill rule, self-overlapping outlines are filled fully instead of
            // leaving the holes that EvenOdd could produce.
            var geometry = new StreamGeometry
            {
                FillRule = FillRule.Nonzero
            };
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], isFilled, isClosed);
                // All points after the first are stroked, and isRounded selects smooth joins
                // between segments.
                context.PolyLineTo(points.Skip(1).ToList(), true, isRounded);
            }

            return geometry;
        }

        /// <summary>
        /// Builds the arrow as a single filled outline: its polygon is unioned with the polygon
        /// widened by the stroke's pen, so the drawing can paint it without a pen.
        /// </summary>
        private Geometry CreateArrowGeometry(Arrow arrow,
                                             CanvasDrawing drawing,
                                             ICanvasContext canvasContext)
        {
            var stroke = drawing.GetStroke();
            // Without a stroke there is no width to shape the arrow, so it is drawn as empty.
            if (stroke == null)
            {
                return SysDraw.Geometry.Empty;
            }

            var strokeWidth = stroke.Thickness;
            var arrowGeometry = CreateStreamGeometry(
                arrow.ToOutline(strokeWidth).Points.SelectToArray(i => i.ToWpfPoint()),
                true,
                true,
                stroke.JointStyle == StrokeJointStyle.Rounded,
                false);

            // A non-angled stroke is cloned so that forcing an Angled joint does not change the
            // drawing's own stroke. An already angled stroke is used as it is, and the assignment
            // below leaves it unchanged.
            var outlineStroke = (stroke.JointStyle != StrokeJointStyle.Angled)
                                   ? stroke.Clone(true)
                                   : stroke;
            outlineStroke.JointStyle = StrokeJointStyle.Angled;
            // The pen comes from GetPlatformStroke, so it is cached on the stroke object it was
            // built from (the clone or the original).
            var pen = GetPlatformStroke(outlineStroke, drawing, canvasContext);

            const double tolerance = 0.0001;
            // Every path operation uses the same relative tolerance of 0.0001, and the result is
            // flattened into line segments.
            var outlinedGeometry = arrowGeometry.GetWidenedPathGeometry(pen, tolerance,
                ToleranceType.Relative);
            var wholeGeometry = arrowGeometry.GetOutlinedPathGeometry(tolerance, ToleranceType.Relative);
            var combinedGeometry = new CombinedGeometry(GeometryCombineMode.Union, outlinedGeometry, wholeGeometry);
            return combinedGeometry.GetFlattenedPathGeometry(tolerance, ToleranceType.Relative);
        }

        private static Geometry CreateSvgGeometry(Svg svg)
        {
            // WPF's Geometry type converter parses path markup, so svg.Data is expected to be path
            // data; null data is parsed as an empty string.
            var converter = TypeDescriptor.GetConverter(typeof(SysDraw.Geometry));
            SysDraw.Geometry geometry;
            try
            {
                geometry = (converter.ConvertFrom(svg.Data ?? string.Empty) as SysDraw.Geometry)?.Clone();
            }
            catch (FormatException)
            {
                return SysDraw.Geometry.Empty;
            }

            if (geometry == null)
            {
                return SysDraw.Geometry.Empty;
            }

            // An svg without a size is fitted to the bounds of the parsed geometry, which supplies
            // a size from its path data.
            if (svg.Size.IsEmpty)
            {
                svg.FitWithinBounds(geometry.Bounds.ToExtent(), false);
            }

            return geometry;
        }
        #endregion Private methods
    }
}
