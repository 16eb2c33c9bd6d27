/*
 * Holds the look of a waveform display: peak fills and sizes, background, overlay, border, zero
 * and tick lines, height, quality and auto-ranging. Every setter stores its value through
 * Notifier.SetProperty, and numeric setters first pass the value through Constrain with a fixed
 * range. SetDefaults assigns a starting configuration. CopyTo transfers every property to another
 * instance, with deepCopy deciding whether most brushes and strokes are cloned or shared.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public class WaveformSettings : Settings<WaveformSettings>
{
    private Brush? _topPeakFill;
    private Brush? _bottomPeakFill;
    private Brush? _background;
    private float _peakWidth;
    private float _peakGap;
    private float _peakHeightScale;
    private float _peakMagnitudeThreshold;
    private Stroke? _zeroLine;
    private Stroke? _tickLine;
    private bool _showZeroLine;
    private bool _ignoreDpiScaling;
    private float _quality;
    private float _height;
    private bool _isHidden;
    private bool _isAutoRangingEnabled;
    private float _autoRangeMaxScale;
    private Brush? _overlay;
    private Brush? _border;
    private Thickness _borderThickness;

    /// <summary>
    /// Leaves PeakGap, IgnoreDpiScaling, IsHidden, Overlay, Border and BorderThickness at their
    /// current values; every value set here lies inside its setter's range.
    /// </summary>
    public override void SetDefaults()
    {
        TopPeakFill = new SolidColorBrush("#999");
        // Both fills reference the same brush object, so changing that brush's own properties
        // affects top and bottom alike until one of them is replaced.
        BottomPeakFill = TopPeakFill;
        Background = new SolidColorBrush("#000");
        PeakMagnitudeThreshold = 0f;
        PeakHeightScale = 1f;
        PeakWidth = 1f;
        Quality = 1f;
        Height = 40f;
        IsAutoRangingEnabled = true;
        AutoRangeMaxScale = 16;
        ShowZeroLine = true;
        // ZeroLine and TickLine get separate Stroke and brush objects, so editing one leaves the
        // other unchanged.
        ZeroLine = new Stroke { Brush = new SolidColorBrush("#33FFFFFF"), Thickness = 1f };
        TickLine = new Stroke { Brush = new SolidColorBrush("#33FFFFFF"), Thickness = 1f };
    }

    /// <summary>
    /// With deepCopy set, Background, Overlay, Border, ZeroLine and TickLine are cloned, but the
    /// two peak fills are always shared by reference. ShowZeroLine is copied as a plain value.
    /// </summary>
    public override void CopyTo(WaveformSettings destination, bool deepCopy = false)
    {
        // Values are assigned through the destination's setters, so the ranges apply again and
        // each change goes through the destination's Notifier.
        destination.TopPeakFill = TopPeakFill;
        destination.BottomPeakFill = BottomPeakFill;
        destination.PeakGap = PeakGap;
        destination.PeakWidth = PeakWidth;
        destination.PeakHeightScale = PeakHeightScale;
        destination.PeakMagnitudeThreshold = PeakMagnitudeThreshold;
        destination.IgnoreDpiScaling = IgnoreDpiScaling;
        destination.Quality = Quality;
        destination.Background = deepCopy ? Background?.Clone(true) : Background;
        destination.Height = Height;
        destination.IsHidden = IsHidden;
        destination.IsAutoRangingEnabled = IsAutoRangingEnabled;
        destination.AutoRangeMaxScale = AutoRangeMaxScale;
        destination.Overlay = deepCopy ? Overlay?.Clone(true) : Overlay;
        destination.Border = deepCopy ? Border?.Clone(true) : Border;
        destination.BorderThickness = BorderThickness;
        destination.ShowZeroLine = ShowZeroLine;
        destination.ZeroLine = deepCopy ? ZeroLine?.Clone(true) : ZeroLine;
        destination.TickLine = deepCopy ? TickLine?.Clone(true) : TickLine;
    }

    public Brush? TopPeakFill
    {
        get => _topPeakFill;
        set => Notifier.SetProperty(ref _topPeakFill, value);
    }

    public Brush? BottomPeakFill
    {
        get => _bottomPeakFill;
        set => Notifier.SetProperty(ref _bottomPeakFill, value);
    }

    public Stroke? ZeroLine
    {
        get => _zeroLine;
        set => Notifier.SetProperty(ref _zeroLine, value);
    }

    public Stroke? TickLine
    {
        get => _tickLine;
        set => Notifier.SetProperty(ref _tickLine, value);
    }

    public bool ShowZeroLine
    {
        get => _showZeroLine;
        set => Notifier.SetProperty(ref _showZeroLine, value);
    }

    public bool IgnoreDpiScaling
    {
        get => _ignoreDpiScaling;
        set => Notifier.SetProperty(ref _ignoreDpiScaling, value);
    }

    /// <summary>
    /// Constrain gets 0.1 to 10 here. Apart from this, only PeakMagnitudeThreshold and
    /// AutoRangeMaxScale have an upper bound.
    /// </summary>
    public float Quality
    {
        get => _quality;
        set => Notifier.SetProperty(ref _quality, value.Constrain(0.1f, 10f));
    }

    public float PeakGap
    {
        get => _peakGap;
        // PeakGap may be zero, whereas PeakWidth and PeakHeightScale have a lower bound of 0.1.
        set => Notifier.SetProperty(ref _peakGap, value.Constrain(0f, float.MaxValue));
    }

    public float PeakWidth
    {
        get => _peakWidth;
        set => Notifier.SetProperty(ref _peakWidth, value.Constrain(0.1f, float.MaxValue));
    }

    public float PeakHeightScale
    {
        get => _peakHeightScale;
        set => Notifier.SetProperty(ref _peakHeightScale, value.Constrain(0.1f, float.MaxValue));
    }

    public float PeakMagnitudeThreshold
    {
        get => _peakMagnitudeThreshold;
        // Bounds of 0 to 1; the default is 0.
        set => Notifier.SetProperty(ref _peakMagnitudeThreshold, value.Constrain(0f, 1f));
    }

    public bool IsHidden
    {
        get => _isHidden;
        set => Notifier.SetProperty(ref _isHidden, value);
    }

    public bool IsAutoRangingEnabled
    {
        get => _isAutoRangingEnabled;
        set => Notifier.SetProperty(ref _isAutoRangingEnabled, value);
    }

    public float AutoRangeMaxScale
    {
        get => _autoRangeMaxScale;
        // Bounds of 0.01 to 100; the default of 16 sits inside them.
        set => Notifier.SetProperty(ref _autoRangeMaxScale, value.Constrain(0.01f, 100f));
    }

    public float Height
    {
        get => _height;
        // Lower bound of 10; the default is 40.
        set => Notifier.SetProperty(ref _height, value.Constrain(10, float.MaxValue));
    }

    public Brush? Background
    {
        get => _background;
        set => Notifier.SetProperty(ref _background, value);
    }

    public Brush? Overlay
    {
        get => _overlay;
        set => Notifier.SetProperty(ref _overlay, value);
    }

    public Brush? Border
    {
        get => _border;
        set => Notifier.SetProperty(ref _border, value);
    }

    public Thickness BorderThickness
    {
        get => _borderThickness;
        set => Notifier.SetProperty(ref _borderThickness, value);
    }
}
