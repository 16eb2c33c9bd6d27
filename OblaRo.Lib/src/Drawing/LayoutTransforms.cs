/*
 * Keeps a drawing's layout size and its transform to the parent, and from these derives the
 * transforms to the canvas and to the root resolution on demand. Update stores new inputs under
 * the lock, sets dirty flags, and raises Changing events inside a synchronization scope before the
 * matching Changed events. The derived transforms are cached in owned matrices, along with the
 * parent-to-canvas and canvas-to-root inputs they were built from. Reading a derived transform
 * first checks the flags and cached inputs without the lock, then checks again under the lock. It
 * only rebuilds when something actually differs.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class LayoutTransforms : ObservableObject, ILayoutTransforms
{
    public event EventHandler? TransformToParentChanging;
    public event EventHandler? TransformToParentChanged;
    public event EventHandler? TransformToParentChangedRx;

    public event EventHandler? TransformToCanvasChanging;
    public event EventHandler? TransformToCanvasChanged;

    public event EventHandler? TransformToResolutionChanging;
    public event EventHandler? TransformToResolutionChanged;

    /// <summary>
    /// Cached copies of the last inputs and outputs. They are filled with CopyTo and never
    /// replaced, so comparisons always run against the same instances.
    /// </summary>
    private readonly ScaleTranslateMatrix _lastParentToCanvas = new();
    private readonly ScaleTranslateMatrix _lastCanvasToRoot = new();
    private readonly ScaleTranslateMatrix _lastToCanvas = new();
    private readonly ScaleTranslateMatrix _lastToResolution = new();
    private readonly ScaleTranslateMatrix _toParent = new();
    /// <summary>
    /// Dirty flags set by Update and by the CanvasToRoot and ParentToCanvas getters. They are
    /// cleared only after a freshly built transform has been stored.
    /// </summary>
    private bool _hasToCanvasChanged;
    private bool _hasToResolutionChanged;
    private Size _layoutSize;

    public LayoutTransforms([SuppressMessage("ReSharper", "ContextualLoggerProblem")] CanvasDrawing drawing)
    {
        Drawing = drawing;
    }

    public IScaleTranslateMatrix ToScreen(ICanTransformToScreen? toScreen, bool includeResolutionTransform = false)
    {
        // With includeResolutionTransform, the owning canvas's own ToParent is folded in before
        // the screen transform. Otherwise identity is used, leaving ToCanvas unchanged.
        IScaleTranslateMatrix preScreen = ScaleTranslateMatrix.Identity;
        if (includeResolutionTransform && Drawing?.Canvas?.Transforms?.ToParent is IScaleTranslateMatrix ctp)
            preScreen = ctp;

        var preScreenTransform = ToCanvas.Apply(preScreen);

        var matrix = preScreenTransform.Apply(toScreen?.TransformToScreen ?? ScaleTranslateMatrix.Identity);

        Validate(matrix);
        return matrix;
    }

    public LayoutTransformChanges Update(Size layoutSize, IScaleTranslateMatrix? transformToParent)
    {
        // The to-canvas change follows from a to-parent change, and the resolution change follows
        // from the to-canvas change. A new parent transform therefore marks all three, while a
        // size change alone marks none of them.
        var hasSize = !LayoutSize.IsEquivalent(layoutSize);
        var hasToParent = !_toParent.IsEquivalent(transformToParent);
        var hasToCanvas = hasToParent || HasParentToCanvasChanged;
        var hasResolution = hasToCanvas || HasCanvasToRootChanged;

        if (hasSize || hasToParent || hasToCanvas || hasResolution)
            using (TimedLocker.Lock(SyncLock, false, nameof(Update)))
            {
                if (hasSize) LayoutSize = layoutSize;

                if (hasToParent) ToParent = transformToParent;

                if (hasToCanvas) _hasToCanvasChanged = true;

                if (hasResolution) _hasToResolutionChanged = true;
            }

        // Changing events are raised together inside the synchronization scope. Changed events are
        // raised afterwards, outside it, in parent, canvas, resolution order.
        if (hasToParent || hasToCanvas || hasResolution)
        {
            using (BeginNotifySynchronizationScope(false))
            {
                if (hasToParent)
                    Notifier.RaiseEvent(TransformToParentChanging);
                if (hasToCanvas)
                    Notifier.RaiseEvent(TransformToCanvasChanging);
                if (hasResolution)
                    Notifier.RaiseEvent(TransformToResolutionChanging);
            }

            if (hasToParent)
            {
                Notifier.RaiseEvent(TransformToParentChanged);
                // The Rx event is invoked directly rather than through Notifier, right after the
                // ordinary Changed event.
                TransformToParentChangedRx?.Invoke(this, EventArgs.Empty);

            }

            if (hasToCanvas)
                Notifier.RaiseEvent(TransformToCanvasChanged);
            if (hasResolution)
                Notifier.RaiseEvent(TransformToResolutionChanged);
        }

        return new LayoutTransformChanges(hasSize, hasToParent, hasToCanvas,
            hasResolution);
    }

    private IScaleTranslateMatrix GetTransformToResolution(out bool didUpdate, bool doNotRaise)
    {
        IScaleTranslateMatrix transform = ScaleTranslateMatrix.Identity;
        // Fast path without the lock. Reading these properties can itself set the dirty flags when
        // the parent or canvas matrices moved.
        var hasChanged = HasParentToCanvasChanged || HasCanvasToRootChanged;
        var toCanvasUpdated = false;
        didUpdate = hasChanged;
        if (!hasChanged)
        {
            didUpdate = false;
            return _lastToResolution;
        }

        using (TimedLocker.Lock(SyncLock, false, nameof(GetTransformToResolution)))
        {
            // Re-checked under the lock because another thread may have rebuilt the cache between
            // the first check and acquiring it.
            hasChanged = HasParentToCanvasChanged || HasCanvasToRootChanged;
            didUpdate = hasChanged;
            if (!hasChanged)
                return _lastToResolution;

            var canvasToRoot = CanvasToRoot;
            // A canvas's resolution transform is just its own transform to the root. Any other
            // drawing chains its to-canvas transform with the canvas-to-root one. That inner call
            // is told not to raise, so the canvas events are raised below instead.
            if (Drawing is Canvas)
                transform = canvasToRoot;
            else
                transform = GetTransformToCanvas(out toCanvasUpdated, true).Apply(canvasToRoot);
            // The input is cached before the equivalence test, so an unchanged result still
            // records the new canvas-to-root matrix.
            canvasToRoot.CopyTo(_lastCanvasToRoot);

            if (transform.IsEquivalent(_lastToResolution))
                return _lastToResolution;

            transform.CopyTo(_lastToResolution);
            _hasToResolutionChanged = false;
        }

        // Both Changing events go out inside one synchronization scope, followed by the Changed
        // events. Canvas events are included only when the nested to-canvas rebuild happened.
        if (didUpdate && !doNotRaise)
        {
            using (BeginNotifySynchronizationScope(false))
            {
                if (toCanvasUpdated)
                    Notifier.RaiseEvent(TransformToCanvasChanging, true);
                Notifier.RaiseEvent(TransformToResolutionChanging, true);
            }

            if (toCanvasUpdated) Notifier.RaiseEvent(TransformToCanvasChanged);
            Notifier.RaiseEvent(TransformToResolutionChanged);
        }

        Validate(transform);
        return transform;
    }

    private IScaleTranslateMatrix GetTransformToCanvas(out bool didUpdate, bool doNotRaise)
    {
        IScaleTranslateMatrix transform = ScaleTranslateMatrix.Identity;
        var hasChanged = HasParentToCanvasChanged;
        didUpdate = hasChanged;
        if (!hasChanged)
        {
            didUpdate = false;
            return _lastToCanvas;
        }

        using (TimedLocker.Lock(SyncLock, false, nameof(GetTransformToCanvas)))
        {
            hasChanged = HasParentToCanvasChanged;
            didUpdate = hasChanged;
            if (!hasChanged)
                return _lastToCanvas;

            var parentToCanvas = ParentToCanvas;
            // A canvas is its own reference frame, so its to-canvas transform is identity. Other
            // drawings chain their ToParent with the parent's to-canvas transform.
            transform = Drawing is Canvas
                ? ScaleTranslateMatrix.Identity
                : ToParent.Apply(parentToCanvas);
            parentToCanvas.CopyTo(_lastParentToCanvas);

            if (transform.IsEquivalent(_lastToCanvas))
                return _lastToCanvas;

            transform.CopyTo(_lastToCanvas);
            _hasToCanvasChanged = false;
        }

        if (didUpdate && !doNotRaise)
        {
            using (BeginNotifySynchronizationScope(false))
                Notifier.RaiseEvent(TransformToCanvasChanging);
            Notifier.RaiseEvent(TransformToCanvasChanged);
        }

        Validate(transform);
        return transform;
    }

    /// <summary>
    /// Compiled only in DEBUG or DEVELOPMENT builds; elsewhere the calls are removed entirely. It
    /// checks the matrix is non-null and passes the length of its scale vector to
    /// Guard.IsGreaterThanAndNotEquivalent.
    /// </summary>
    [Conditional("DEBUG")]
    [Conditional("DEVELOPMENT")]
    private void Validate(IScaleTranslateMatrix matrix)
    {
        Guard.IsNotNull(matrix);
        var scaleMagnitude = matrix.Scale.Length;
        Guard.IsGreaterThanAndNotEquivalent(scaleMagnitude);
    }

    private CanvasDrawing Drawing { get; }

    private IScaleTranslateMatrix CanvasToRoot
    {
        get
        {
            // A canvas reads its own ToParent. Any other drawing reads its canvas's ToParent,
            // falling back to identity when there is no canvas. A difference from the cached value
            // marks both derived transforms dirty.
            var scaleTranslateMatrix = Drawing as Canvas;
            IScaleTranslateMatrix canvasToRoot;
            if (scaleTranslateMatrix != null)
                canvasToRoot = scaleTranslateMatrix.Transforms.ToParent;
            else
                canvasToRoot = Drawing.Canvas?.Transforms.ToParent ?? ScaleTranslateMatrix.Identity;

            if (!canvasToRoot?.IsEquivalent(_lastCanvasToRoot) ?? true)
            {
                _hasToCanvasChanged = true;
                _hasToResolutionChanged = true;
            }

            Validate(canvasToRoot!);
            return canvasToRoot!;
        }
    }

    private IScaleTranslateMatrix ParentToCanvas
    {
        get
        {
            IScaleTranslateMatrix parentToCanvas;
            // Identity when the drawing is a canvas or sits directly on one, since the parent then
            // adds nothing. Otherwise the parent's own ToCanvas is used, which may rebuild the
            // parent's cache first.
            if (Drawing is Canvas || Drawing.Parent is Canvas) parentToCanvas = ScaleTranslateMatrix.Identity;
            else
                parentToCanvas = Drawing.Parent?.Transforms.ToCanvas ?? ScaleTranslateMatrix.Identity;

            if (!parentToCanvas?.IsEquivalent(_lastParentToCanvas) ?? true)
            {
                _hasToCanvasChanged = true;
                _hasToResolutionChanged = true;
            }

            Validate(parentToCanvas!);
            return parentToCanvas!;
        }
    }

    private bool HasParentToCanvasChanged => _hasToCanvasChanged ||
                                             !ParentToCanvas.IsEquivalent(_lastParentToCanvas);

    private bool HasCanvasToRootChanged => _hasToResolutionChanged ||
                                           !CanvasToRoot.IsEquivalent(_lastCanvasToRoot);

    public IScaleTranslateMatrix ToResolution => GetTransformToResolution(out _, false);
    public IScaleTranslateMatrix ToCanvas => GetTransformToCanvas(out _, false);

    public IScaleTranslateMatrix ToParent
    {
        get => _toParent;
        // Null resets to identity. Any other value is copied into the owned instance, so callers
        // keep the same ToParent reference and later changes to the passed matrix do not leak in.
        private set
        {
            if (_toParent.IsEquivalent(value))
                return;

            if (value is null)
            {
                _toParent.SetIdentity();
                return;
            }

            Validate(value);
            value.CopyTo(_toParent);
        }
    }

    public Extent LayoutBounds => new(LayoutSize);

    public Size LayoutSize
    {
        get => _layoutSize;
        private set => _layoutSize = value;
    }
}
