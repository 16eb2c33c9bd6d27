/*
 * Keeps one frozen bitmap snapshot of a set of registered visuals, so a canvas can draw an image
 * instead of rendering again. Sources are added and removed under a shared lock. TryGetCache
 * returns the stored ImageDrawing, or, when asked to validate, picks a source, renders it through
 * a VisualBrush into a RenderTargetBitmap, then freezes and stores the result. Changing the canvas
 * context, or its cache or quality settings, clears the snapshot. Nothing is cached while no
 * context is set or its cache setting is off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Windows.Controls;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using OblaRo.Settings;

namespace OblaRo.Controls;

public class CacheContext<TSource> where TSource : Visual, ICachingVisual
{
    private readonly Lazy<IndexedList<TSource>> _sources;
    private readonly DrawingVisual _captureVisual;
    private readonly Lazy<VisualBrush> _captureBrush;

    private ICanvasContext? _canvasContext = null;
    private bool _isCacheValid = false;
    /// <summary>
    /// Guards Sources and the cached drawing; derived classes can lock the same object.
    /// </summary>
    protected object SyncRoot { get; }
    protected ImageDrawing? CachedDrawing { get; private set; }

    public CacheContext()
    {
        SyncRoot = new();
        _captureBrush = new(() => new VisualBrush() { ViewboxUnits = BrushMappingMode.Absolute });
        _captureVisual = new();
        _sources = new();
    }

    public bool IsCacheValid
    {
        // Clearing either the flag or the drawing makes the cache count as invalid.
        get => _isCacheValid && CachedDrawing != null;
        private set => _isCacheValid = value;
    }

    public bool CacheOnRender { get; set; }

    public IReadOnlyArray<TSource> ReadOnlySources
    {
        get => Sources.ReadOnly;
    }

    public ICanvasContext? CanvasContext
    {
        get => _canvasContext;
        set
        {
            // Reassigning the same context returns early, so the settings handler is never
            // subscribed twice and the cache is not needlessly cleared.
            if (value == _canvasContext)
                return;

            var oldValue = _canvasContext;
            _canvasContext = value;
            if (oldValue != null)
                oldValue.Settings.PropertyChanged -= HandleSettingsPropertyChanged;

            if (value != null)
                value.Settings.PropertyChanged += HandleSettingsPropertyChanged;

            // Only clears the cache; a new capture waits for the next validating TryGetCache or a
            // settings change.
            InvalidateCache();
        }
    }

    private IndexedList<TSource> Sources
    {
        get => _sources.Value;
    }

    private DrawingVisual CaptureVisual
    {
        get => _captureVisual;
    }

    private VisualBrush CaptureBrush
    {
        get => _captureBrush.Value;
    }

    private bool IsCacheSettingEnabled
    {
        get => CanvasContext?.Settings.IsRenderCacheEnabled ?? false;
    }

    public void InvalidateCache(bool validate = false)
    {
        using (TimedLocker.Lock(SyncRoot, true))
        {
            IsCacheValid = false;
            CachedDrawing = null;

            // Sources are invalidated, then rendered again, then captured. Capture needs a valid
            // render, so CachedDrawing is rebuilt only after the sources have rendered.
            if (validate)
            {
                var sources = ReadOnlySources;
                foreach (var source in sources)
                    source.InvalidateRender();

                foreach (var source in sources)
                    source.Render();

                // This returns false without capturing when the cache setting is off, so the cache
                // then stays empty.
                TryGetCache(validate, out _);
            }
        }
    }

    public void AddSource(TSource source)
    {
        using (TimedLocker.Lock(SyncRoot, true))
            Sources.Add(source);
    }

    public void RemoveSource(TSource source)
    {
        using (TimedLocker.Lock(SyncRoot, true))
            Sources.Remove(source);
    }

    public bool TryGetCache(bool validateIfNeeded, out ImageDrawing? cache)
    {
        // A stored drawing is hidden while caching is disabled or no context is set.
        if (!IsCacheSettingEnabled)
        {
            cache = null;
            return false;
        }

        // Lock-free fast path; the check is repeated inside the lock because another thread may
        // have captured meanwhile.
        cache = CachedDrawing;
        if (IsCacheValid && cache != null)
            return true;

        if (!validateIfNeeded)
            return false;

        using (TimedLocker.Lock(SyncRoot, true))
        {
            cache = CachedDrawing;
            if (IsCacheValid && cache != null)
                return true;

            var best = FindSource(out var scale);
            // After FindSource, scale is the accumulated largest capture scale divided by the
            // chosen source's own scale. Its LargestDimension becomes the enhancement factor, so
            // the chosen source is captured at the sharpest scale among all sources.
            cache = Capture(best, default, scale.LargestDimension);
            if (cache == null)
                return false;

            // A frozen drawing can be read from other threads and is not changed later.
            if (!cache.IsFrozen && cache.CanFreeze)
                cache.Freeze();

            CachedDrawing = cache;
            IsCacheValid = true;
        }
        Guard.IsNotNull(cache, nameof(cache), LogLevel.Critical);
        return true;
    }

    public ImageDrawing? Capture(
        Extent? bounds = null,
        float enhancementFactor = 1.0f)
    {
        var source = FindSource(out var scale);
        // The caller's enhancement factor multiplies the factor derived from the source scales.
        return Capture(source, bounds, enhancementFactor * scale.LargestDimension);
    }

    public override string ToString()
    {
        return this.ToDiagnostic();
    }

    /// <summary>
    /// Prefers the first ItemVisual whose Item is a MediaDrawing, and otherwise the source that
    /// last raised the scale. The scale takes the componentwise maximum: sources at (2,1) then
    /// (1,3) give (2,3), with the second chosen because its Y grew.
    /// </summary>
    private TSource? FindSource(out Vector scale)
    {
        TSource? source = default;
        TSource? withItem = default;
        var sources = Sources.ReadOnly;
        scale = default;
        foreach (var s in sources)
        {
            if (withItem == null && (s as ItemVisual)?.Item is MediaDrawing)
                withItem = s;

            var sScale = s.CaptureScale;
            if (sScale.X > scale.X || sScale.Y > scale.Y)
            {
                scale = new Vector(Math.Max(sScale.X, scale.X), Math.Max(sScale.Y, scale.Y));
                source = s;
            }
        }

        var nextSource = withItem ?? source;
        // With no sources, this returns null and scale stays default.
        if (nextSource == null)
            return default;

        var innerScale = nextSource.CaptureScale;
        scale /= innerScale;

        return nextSource;
    }

    private ImageDrawing? Capture(
        TSource? source,
        Extent? bounds = null,
        float enhancementFactor = 1.0f)
    {
        // A null or unrendered source cannot be captured.
        if (source?.IsRenderValid != true)
            return null;

        var cacheScale = source.CaptureScale * enhancementFactor;
        var stopPresenter = source.CaptureTarget;
        if (stopPresenter == null)
            return null;

        var drawBounds = bounds ?? source.FullCacheBounds;
        var cacheBounds = drawBounds;
        cacheBounds = cacheBounds.Scale(cacheScale);
        // Bounds of one unit or less, before or after scaling, produce no bitmap.
        if (cacheBounds.Width <= 1 || cacheBounds.Height <= 1 || drawBounds.Width <= 1 || drawBounds.Height <= 1)
            return null;

        // Caps the bitmap near 3840 by 2160. The scale is recomputed from that limit, shrunk to
        // the scaled bounds' aspect and divided by the unscaled size, then the bounds are
        // rescaled.
        if (cacheBounds.Width > 3840 || cacheBounds.Height > 2160)
        {
            var max = new Size(3840, 2160);
            cacheScale = (Vector)(max.ShrinkToAspect(new Aspect(cacheBounds.Size)) / drawBounds.Size);
            cacheBounds = drawBounds;
            cacheBounds = cacheBounds.Scale(cacheScale);
        }

        try
        {
            // Truncation to int can bring a side back to 1 or below, hence the second check.
            var width = (int)cacheBounds.Width;
            var height = (int)cacheBounds.Height;
            if (width <= 1 || height <= 1)
                return null;

            // At 96 DPI one bitmap pixel equals one device-independent unit.
            var dpi = 96.0;
            var renderBitmap = new RenderTargetBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
            var dVisual = CaptureVisual;
            var brush = CaptureBrush;
            // With absolute viewbox units, the brush shows only drawBounds of the target,
            // stretched over the full bitmap rectangle. The ImageDrawing is placed back at the
            // same bounds, so it overlays the original.
            var viewBox = drawBounds.ToRect();
            brush.Viewbox = viewBox;
            brush.Visual = stopPresenter;

            // RenderOpen replaces the reused visual's earlier content.
            using (var context = dVisual.RenderOpen())
                context.DrawRectangle(brush, null, new(0, 0, width, height));

            renderBitmap.Render(dVisual);
            return new ImageDrawing(renderBitmap, viewBox);
        }
        catch (Exception ex)
        {
            // Failures are logged and the method returns null.
            Log.Handle(ex, LogAspect.Rendering, false);
        }

        return null;
    }

    private void HandleSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Either setting change re-renders the sources and captures again at once.
            case nameof(ICanvasSettings.IsRenderCacheEnabled):
            case nameof(ICanvasSettings.RenderQuality):
                InvalidateCache(true);
                break;
        }
    }
}
