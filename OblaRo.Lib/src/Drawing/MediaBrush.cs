/*
 * Paints with an IMedia source, tracking the brush's rotation, its viewport and the resolution
 * consumers have asked for. While the brush is referenced, it holds a reference on the media and
 * listens to its Changing and Changed events. Media changes, viewport changes and resolution
 * requests all funnel into OnChanged, which keeps Viewport.FullSize matched to the rotated media
 * size before notifying. Resolution requests only grow; each growth may ask the media to enhance
 * itself.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Utils;
using static System.Math;

namespace OblaRo.Drawing;

public static class MediaBrushExtensions
{
    public static bool IsRotatedLeft(this MediaBrush b)
    {
        // Rotations from 225 to 315 count as a left quarter-turn, and 45 to 135 as a right one. A
        // null brush is neither.
        return b?.Rotation.IsBetween(225, 315) ?? false;
    }

    public static bool IsRotatedRight(this MediaBrush b)
    {
        return b?.Rotation.IsBetween(45, 135) ?? false;
    }
}

public class MediaBrush : Brush, IHasViewport
{
    private SizeI _brushResolution;
    private IAsyncDisposable? _heldMediaReference;
    private SizeI _requestedResolution;
    private IMedia? _media;
    private float _rotation;

    public MediaBrush()
    {
        Viewport = new Viewport();
        Viewport.Changed += HandleViewportChanged;

        // Subscribing here means every viewport change re-enters OnChanged.
        Notifier.SynchronizeNotificationsPermanently();
    }

    public IMedia? Media
    {
        get => _media;
        set
        {
            using (TimedLocker.Lock(SyncLock, false, nameof(Media)))
            {
                if (!Notifier.SetProperty(ref _media, value, out _))
                    return;

                // Changing the source of a brush that is in use throws.
                if (this.HasReference())
                    Guard.Throw(new InvalidOperationException(
                        "Media brush cannot have its source changed while in use."));
            }


            InvalidatePlatformInstance();
            OnPropertyChanged();
        }
    }

    public Viewport Viewport { get; }

    public SizeI MediaResolution
    {
        get
        {
            var resolution = Media?.Resolution ?? default;
            if (resolution.IsEmpty)
                return resolution;

            // A quarter-turn swaps the axes, so 1920x1080 media rotated by 90 reports 1080x1920.
            if (this.IsRotatedLeft() || this.IsRotatedRight())
                resolution = new SizeI(resolution.Height, resolution.Width);

            return resolution;
        }
    }

    public Size MediaSize
    {
        get
        {
            var size = Media?.Size ?? default;
            if (size.IsEmpty)
                return size;

            if (this.IsRotatedLeft() || this.IsRotatedRight())
                size = new Size(size.Height, size.Width);

            return size;
        }
    }

    public SizeI BrushResolution
    {
        get => _brushResolution;
        set => Notifier.SetProperty(ref _brushResolution, value);
    }

    public float Rotation
    {
        get => _rotation;
        set
        {
            // Normalised into [0, 360). For example, -90 becomes 270 and 725 becomes 5.
            value %= 360;
            while (value < 0) value += 360;
            while (value >= 360) value -= 360;

            if (!Notifier.SetProperty(ref _rotation, value, out _))
                return;

            InvalidatePlatformInstance();
            OnChanged();
            OnPropertyChanged();
        }
    }

    public SizeI RequestedResolution
    {
        get => _requestedResolution;
        private set
        {
            // The request never shrinks: a value the current request already covers is ignored.
            if (_requestedResolution.IsLargerThanOrEqual(value))
                return;

            if (!Notifier.SetProperty(ref _requestedResolution, value, out _))
                return;

            CheckResolution();
            OnPropertyChanged();
        }
    }

    public MediaBrush Clone(IMedia newMedia, bool deepCopy = false)
    {
        // Everything except the media is copied, then the new media is assigned to the fresh
        // clone.
        var clone = (MediaBrush)CloneEmpty();
        CopyTo(clone, false, true, deepCopy);
        clone.Media = newMedia;

        return clone;
    }

    public void CopyTo(MediaBrush? destination, bool copyPlatformInstanceReference,
        bool doNotCopyMedia, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

        if (doNotCopyMedia || destination is null)
            return;

        destination.Media = Media;
    }

    public sealed override void CopyTo(Brush destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // A destination that is not a MediaBrush is left untouched, not even the base properties
        // are copied.
        if (destination is MediaBrush mb)
            CopyTo(mb, copyPlatformInstanceReference, false, deepCopy);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not MediaBrush mb)
            return false;

        // Equivalence means the very same media instance and an equivalent rotation. Viewport and
        // base properties are not compared.
        if (!ReferenceEquals(mb.Media, Media) ||
            !mb.Rotation.IsEquivalent(Rotation))
            return false;

        return true;
    }

    public void EnsureResolution(SizeI resolution)
    {
        var requested = RequestedResolution;
        // Takes the per-axis maximum. A request of 800x600 followed by EnsureResolution(640x900)
        // becomes 800x900.
        var w = Max(resolution.Width, requested.Width);
        var h = Max(resolution.Height, requested.Height);

        RequestedResolution = new SizeI(w, h);
    }

    public override Brush CloneEmpty()
    {
        return new MediaBrush();
    }

    public override string ToString()
    {
        return this.ToDiagnostic(Media, Viewport, $"M=({MediaResolution}); R=({RequestedResolution})");
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);


        fields
            .ForType<MediaBrush>()
            .Add("Rotation", r => r.Rotation, (r, v) => r.Rotation = v)
            .Add("Viewport", r => r.Viewport, (r, v) => v?.CopyTo(r.Viewport));
    }

    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        // Suspending or synchronizing this brush's notifications extends to its viewport as well.
        return base.PropagateSuspension()
            .Append(Viewport.BeginNotifySuspensionScope());
    }

    protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
    {
        return base.PropagateSynchronization()
            .Append(Viewport.BeginNotifySynchronizationScope());
    }

    protected override void OnFirstReferenceAdded(CancellationToken token)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            var media = Media;
            if (media is null)
                throw new InvalidOperationException("Media brush has no source.");

            // Fails if the media cannot hold a reference. A cancelled token surfaces as
            // cancellation instead of the generic error.
            if (!media.TryHoldReferenceIfAny(out var reference))
            {
                token.ThrowIfCancellationRequested();
                Guard.Throw(new InvalidOperationException("Media has no reference."));
            }

            // Only one media reference may be held at a time. It is paired with the event
            // subscriptions and released in OnLastReferenceRemoved.
            Guard.IsNull(_heldMediaReference);
            _heldMediaReference = reference;
            media.Changing += HandleMediaChanging;
            media.Changed += HandleMediaChanged;
        }

        base.OnFirstReferenceAdded(token);
        // The resolution check runs in the background; faults are logged rather than thrown.
        Task.Run(() => { CheckResolution(); }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected override void OnLastReferenceRemoved()
    {
        IAsyncDisposable? heldMediaReference;
        using (TimedLocker.Lock(SyncLock))
        {
            var media = Media;
            if (media is null)
                throw new InvalidOperationException("Media brush has no source.");

            media.Changing -= HandleMediaChanging;
            media.Changed -= HandleMediaChanged;

            Guard.IsNotNull(_heldMediaReference);

            // The reference is taken out under the lock but disposed outside it, asynchronously,
            // with faults logged.
            heldMediaReference = _heldMediaReference;
            _heldMediaReference = null;
        }

        if (heldMediaReference is not null)
            heldMediaReference.DisposeAsync().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        base.OnLastReferenceRemoved();
    }

    protected void OnMediaChanged()
    {
        InvalidatePlatformInstance();
        OnChanged(true);
    }

    protected override void OnChanged(bool raiseEventSynchronously = false)
    {
        // Without media, the platform instance is invalidated but no change event is raised.
        if (Media is null)
        {
            InvalidatePlatformInstance();
            return;
        }

        var ms = MediaSize;
        // When the rotated media size differs from the viewport, only the viewport is updated
        // here. If that assignment raises Viewport.Changed, HandleViewportChanged re-enters with
        // matching sizes and reaches the base call.
        if (!ms.IsEmpty && !ms.IsEquivalent(Viewport.FullSize))
        {
            Viewport.FullSize = ms;
            return;
        }

        base.OnChanged(raiseEventSynchronously);
    }

    private void CheckResolution()
    {
        // Acts only when the requested resolution exceeds the current brush resolution. It first
        // asks the media to enhance to the requested height. Failing that, it still refreshes if
        // the media already offers more than the brush currently uses.
        if (!IsBelowRequestedResolution)
            return;

        if (Media?.Enhance(RequestedResolution.Height) ?? false)
        {
            InvalidatePlatformInstance(false);
            OnChanged(true);
            return;
        }

        if (MediaResolution.IsLargerThan(BrushResolution))
        {
            InvalidatePlatformInstance(false);
            OnChanged(true);
        }
    }

    private void HandleViewportChanged(object? sender, EventArgs e)
    {
        OnChanged(true);
    }

    /// <summary>
    /// Changing invalidates the platform instance before notifying, whereas Changed only notifies.
    /// </summary>
    private void HandleMediaChanging(object? sender, EventArgs e)
    {
        OnMediaChanged();
    }

    private void HandleMediaChanged(object? sender, EventArgs e)
    {
        OnChanged(true);
    }

    private bool IsBelowRequestedResolution => RequestedResolution.IsLargerThan(BrushResolution);
}
