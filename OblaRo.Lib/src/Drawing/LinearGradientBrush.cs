/*
 * Describes gradient stops, each carrying an offset on top of its colour, and a linear gradient
 * brush built from an ordered list of such stops between a begin point and an end point. Copying,
 * cloning and equivalence on the brush walk its stops in order. Colour and geometry changes
 * invalidate the brush's platform instance.
 */
using OblaRo.Collections;
using OblaRo.Spatial;
using static OblaRo.Extensions.EquivalenceExtensions;
using OblaRo.Extensions;

namespace OblaRo.Drawing;

public class GradientStop : ColorBrushElement<GradientStop>
{
    private float _offset;

    public override void CopyTo(BrushElement destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        if (destination is GradientStop gs) gs.Offset = Offset;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
            return false;

        // Once the base comparison passes, a non-GradientStop counts as equivalent. Two stops must
        // also have equivalent offsets.
        return other is not GradientStop gs || gs.Offset.IsEquivalent(Offset);
    }

    public override BrushElement CloneEmpty()
    {
        return new GradientStop();
    }

    public float Offset
    {
        get => _offset;
        set => Notifier.SetProperty(ref _offset, value);
    }
}

public class LinearGradientBrush : ColorBrush<LinearGradientBrush>
{
    /// <summary>
    /// The gradient defaults to running from (0, 0) to (1, 1).
    /// </summary>
    private Point _gradientBegin = new(0, 0);
    private Point _gradientEnd = new(1, 1);

    public LinearGradientBrush()
    {
    }

    public LinearGradientBrush(IReadOnlyArray<GradientStop> stops)
        : this()
    {
        // Null entries in the supplied stops are skipped.
        Stops.AddRange(stops.Where(s => s is not null).ToReadOnly());
    }

    public ObservableList<GradientStop> Stops { get; } = new();

    public Point GradientBegin
    {
        get => _gradientBegin;
        set
        {
            // Only a real change invalidates the brush and raises the property notification.
            if (!Notifier.SetProperty(ref _gradientBegin, value, out _))
                return;

            OnChanged(false);
            OnPropertyChanged();
        }
    }

    public Point GradientEnd
    {
        get => _gradientEnd;
        set
        {
            if (!Notifier.SetProperty(ref _gradientEnd, value, out _))
                return;

            OnChanged(false);
            OnPropertyChanged();
        }
    }

    public override void CopyTo(Brush destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is not LinearGradientBrush lgb)
            return;

        lgb.GradientBegin = GradientBegin;
        lgb.GradientEnd = GradientEnd;

        // A deep copy gives the destination cloned stops. A shallow copy puts the same stop
        // instances into both brushes' lists.
        var stops = deepCopy
            ? Stops.Select(s => (GradientStop)s.Clone(true))
            : Stops;
        lgb.Stops.SetItems(stops.ToReadOnly());
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
            return false;

        if (other is not LinearGradientBrush lgb)
            return false;

        if (!lgb.GradientBegin.IsEquivalent(GradientBegin, tolerance) ||
            !lgb.GradientEnd.IsEquivalent(GradientEnd, tolerance))
            return false;

        // Stops are compared position by position, so the same stops in a different order are not
        // equivalent.
        if (lgb.Stops.Count != Stops.Count)
            return false;

        for (var i = 0; i < Stops.Count; i++)
            if (!Stops[i].IsEquivalent(lgb.Stops[i], tolerance))
                return false;

        return true;
    }

    protected override void OnColorChanged()
    {
        // The brush's blend colour is pushed to every stop before the base notification runs.
        foreach (var s in Stops) s.BlendColor = BlendColor;

        base.OnColorChanged();
    }

    protected override void OnChanged(bool raiseEventSynchronously = false)
    {
        InvalidatePlatformInstance();
        base.OnChanged(raiseEventSynchronously);
    }
}
