/*
 * Keeps a canvas's settings as notifying properties in a self-typed generic base, so CopyTo takes
 * the concrete derived type. The nested tool, graph and wave settings are fixed instances that
 * SetDefaults and CopyTo reach through their own SetDefaults and CopyTo. The indicator styles and
 * the transition, by contrast, are replaced on copy and either shared or cloned according to
 * deepCopy. UndoLimit also raises its own event when it changes, and IsEquivalent looks only at a
 * subset of the values.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings of a canvas: its aspect and drawing tools, indicator styles, rendering limits and
/// media loading.
/// </summary>
public abstract class CanvasSettingsBase<TSelf> : SettingsBase<TSelf>, ICanvasSettings
    where TSelf : CanvasSettingsBase<TSelf>
{
    private Aspect _aspect;
    private int _vertexEditingThreshold;
    private bool _useDoubleClickToEraseAnnotations;
    private bool _isToolRequiredToDoubleClickToErase;
    /// <summary>
    /// Starts as an empty array, so ColorPresets isn't null before SetDefaults assigns the presets.
    /// </summary>
    private Color[] _colorPresets = Array.Empty<Color>();
    private float _splitScreenGap;
    private float _scrollingPageGap;
    private float _nudgeDegrees;
    private Transition? _transition;
    private bool _showDebugOverlays;
    private bool _isRenderCacheEnabled;
    private float _renderQuality;
    private int _mediaPrefetchCacheCount;
    private TimeSpan _mediaTimeout;
    private TimeSpan _mediaPrefetchDelay;
    private float _mediaHeight;
    private float _canvasHeight;
    private float _hitTolerance;
    private int _minVerticalResolution;
    private int _maxVerticalResolution;
    private int _mediaMaxPixelCount;
    private Tolerance _resolutionChangeThreshold;
    private bool _isPerDisplayDpiScalingEnabled;
    private int _roundedShapeSegments;
    private Size _minZoomSize;
    private int _undoLimit;
    private string? _suppressPdfAnnotations;
    private int _captureVerticalResolution;
    private bool _isPaneContentLockedOnSave;
    private bool _isHotkeyRequiredForScrolling;

    /// <summary>
    /// The constructor sets nothing, so until SetDefaults is called the values are the defaults of
    /// their types, for example an UndoLimit of 0 and an empty ColorPresets.
    /// </summary>
    protected CanvasSettingsBase() { }

    /// <summary>
    /// Raised by the UndoLimit setter only when the value actually changes, before the property
    /// notification.
    /// </summary>
    public event EventHandler? UndoLimitChanged;

    /// <summary>
    /// Get-only, so the instance itself never changes: SetDefaults resets it and CopyTo copies into
    /// the destination's own instance. The same holds for GraphSettings and WaveSettings.
    /// </summary>
    public CanvasToolSettings ToolSettings { get; } = new();

    public VisualizationSettings GraphSettings { get; } = new();

    public VisualizationSettings WaveSettings { get; } = new();

    /// <summary>
    /// Settable and initialized to new styles. SetDefaults doesn't touch the four indicator and
    /// background styles, and CopyTo either shares or clones them.
    /// </summary>
    public Style HoverIndicatorStyle { get; set; } = new();

    public StrokedStyle SelectionIndicatorExtentStyle { get; set; } = new();

    public Style SelectionIndicatorStyle { get; set; } = new();

    public Style ActivePaneBackgroundStyle { get; set; } = new();

    public Aspect Aspect { get => _aspect; set => Notifier.SetProperty(ref _aspect, value); }
    public int VertexEditingThreshold { get => _vertexEditingThreshold; set => Notifier.SetProperty(ref _vertexEditingThreshold, value); }
    public bool UseDoubleClickToEraseAnnotations { get => _useDoubleClickToEraseAnnotations; set => Notifier.SetProperty(ref _useDoubleClickToEraseAnnotations, value); }
    public bool IsToolRequiredToDoubleClickToErase { get => _isToolRequiredToDoubleClickToErase; set => Notifier.SetProperty(ref _isToolRequiredToDoubleClickToErase, value); }
    /// <summary>
    /// The setter keeps the array it is given, so writing into that array afterwards changes the
    /// presets in place. CopyTo gives the destination its own copy.
    /// </summary>
    public Color[] ColorPresets { get => _colorPresets; set => Notifier.SetProperty(ref _colorPresets, value); }
    public float SplitScreenGap { get => _splitScreenGap; set => Notifier.SetProperty(ref _splitScreenGap, value); }
    public float ScrollingPageGap { get => _scrollingPageGap; set => Notifier.SetProperty(ref _scrollingPageGap, value); }
    public float NudgeDegrees { get => _nudgeDegrees; set => Notifier.SetProperty(ref _nudgeDegrees, value); }
    public Transition? Transition { get => _transition; set => Notifier.SetProperty(ref _transition, value); }
    public bool ShowDebugOverlays { get => _showDebugOverlays; set => Notifier.SetProperty(ref _showDebugOverlays, value); }
    public bool IsRenderCacheEnabled { get => _isRenderCacheEnabled; set => Notifier.SetProperty(ref _isRenderCacheEnabled, value); }
    public float RenderQuality { get => _renderQuality; set => Notifier.SetProperty(ref _renderQuality, value); }
    public int MediaPrefetchCacheCount { get => _mediaPrefetchCacheCount; set => Notifier.SetProperty(ref _mediaPrefetchCacheCount, value); }
    public TimeSpan MediaTimeout { get => _mediaTimeout; set => Notifier.SetProperty(ref _mediaTimeout, value); }
    public TimeSpan MediaPrefetchDelay { get => _mediaPrefetchDelay; set => Notifier.SetProperty(ref _mediaPrefetchDelay, value); }
    public float MediaHeight { get => _mediaHeight; set => Notifier.SetProperty(ref _mediaHeight, value); }
    public float CanvasHeight { get => _canvasHeight; set => Notifier.SetProperty(ref _canvasHeight, value); }
    public float HitTolerance { get => _hitTolerance; set => Notifier.SetProperty(ref _hitTolerance, value); }
    public int MinVerticalResolution { get => _minVerticalResolution; set => Notifier.SetProperty(ref _minVerticalResolution, value); }
    public int MaxVerticalResolution { get => _maxVerticalResolution; set => Notifier.SetProperty(ref _maxVerticalResolution, value); }
    public int MediaMaxPixelCount { get => _mediaMaxPixelCount; set => Notifier.SetProperty(ref _mediaMaxPixelCount, value); }
    public Tolerance ResolutionChangeThreshold { get => _resolutionChangeThreshold; set => Notifier.SetProperty(ref _resolutionChangeThreshold, value); }
    public bool IsPerDisplayDpiScalingEnabled { get => _isPerDisplayDpiScalingEnabled; set => Notifier.SetProperty(ref _isPerDisplayDpiScalingEnabled, value); }
    public int RoundedShapeSegments { get => _roundedShapeSegments; set => Notifier.SetProperty(ref _roundedShapeSegments, value); }
    public Size MinZoomSize { get => _minZoomSize; set => Notifier.SetProperty(ref _minZoomSize, value); }
    public string? SuppressPdfAnnotations { get => _suppressPdfAnnotations; set => Notifier.SetProperty(ref _suppressPdfAnnotations, value); }
    public int CaptureVerticalResolution { get => _captureVerticalResolution; set => Notifier.SetProperty(ref _captureVerticalResolution, value); }
    public bool IsPaneContentLockedOnSave { get => _isPaneContentLockedOnSave; set => Notifier.SetProperty(ref _isPaneContentLockedOnSave, value); }
    public bool IsHotkeyRequiredForScrolling { get => _isHotkeyRequiredForScrolling; set => Notifier.SetProperty(ref _isHotkeyRequiredForScrolling, value); }

    /// <summary>
    /// Gets or sets how many steps can be undone; a change raises UndoLimitChanged.
    /// </summary>
    public int UndoLimit
    {
        get => _undoLimit;
        set
        {
            // Returns early on no change, so neither UndoLimitChanged nor the property
            // notification fires for an equal value. Otherwise the event comes before the
            // notification.
            if (!Notifier.SetProperty(ref _undoLimit, value, out _))
                return;

            UndoLimitChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(UndoLimit));
        }
    }

    public override void SetDefaults()
    {
        // The nested settings reset themselves first. No base SetDefaults is called, and the
        // styles keep whatever they hold.
        ToolSettings.SetDefaults();
        GraphSettings.SetDefaults();
        WaveSettings.SetDefaults();
        Aspect = Constants.CanvasAspectDefault;
        VertexEditingThreshold = Constants.VertexEditingThresholdDefault;
        UseDoubleClickToEraseAnnotations = true;
        IsToolRequiredToDoubleClickToErase = false;
        // One colour for each colour preset command (Set Color #0 to #9).
        ColorPresets = new[] { Colors.Red, Colors.Yellow, Colors.Green, Colors.Blue, Colors.Black, Colors.White,
            Colors.Orange, Colors.Purple, Colors.Gray, Colors.Brown };
        SplitScreenGap = Constants.PresentationSplitScreenGapDefault;
        ScrollingPageGap = Constants.PresentationScrollingPageGapDefault;
        NudgeDegrees = 1f;
        Transition = new ImmediateTransition();
        ShowDebugOverlays = false;
        IsRenderCacheEnabled = true;
        RenderQuality = Constants.PresentationRenderQualityDefault;
        MediaPrefetchCacheCount = 3;
        MediaTimeout = TimeSpan.FromSeconds(30);
        MediaPrefetchDelay = Constants.MediaPrefetchDelayDefault;
        MediaHeight = Constants.MediaHeightDefault;
        CanvasHeight = Constants.CanvasHeightDefault;
        HitTolerance = Constants.HitToleranceDefault;
        MinVerticalResolution = Constants.CanvasMinVerticalResolutionDefault;
        MaxVerticalResolution = Constants.CanvasMaxVerticalResolutionDefault;
        MediaMaxPixelCount = Constants.MediaMaxPixelCountDefault;
        ResolutionChangeThreshold = Constants.ResolutionChangeThresholdDefault;
        IsPerDisplayDpiScalingEnabled = true;
        RoundedShapeSegments = Constants.RoundedShapeSegmentsDefault;
        MinZoomSize = new Size(20);
        // Assigning UndoLimit here raises UndoLimitChanged whenever the limit held before differs
        // from the default, so resetting defaults can notify undo listeners.
        UndoLimit = Constants.UndoLimitDefault;
        SuppressPdfAnnotations = null;
        CaptureVerticalResolution = 1080;
        IsPaneContentLockedOnSave = true;
        IsHotkeyRequiredForScrolling = false;
    }

    public override void CopyTo(TSelf destination, bool deepCopy = false)
    {
        // Nested settings are copied into the destination's existing instances rather than
        // replaced, so code holding the destination's ToolSettings sees the copied values.
        ToolSettings.CopyTo(destination.ToolSettings, deepCopy);
        GraphSettings.CopyTo(destination.GraphSettings, deepCopy);
        WaveSettings.CopyTo(destination.WaveSettings, deepCopy);
        // Without deepCopy the destination shares these style objects with this one; with it each
        // is cloned with Clone(true). The cast keeps the clone assignable to the StrokedStyle
        // property.
        destination.HoverIndicatorStyle = deepCopy ? HoverIndicatorStyle.Clone(true) : HoverIndicatorStyle;
        destination.SelectionIndicatorExtentStyle = deepCopy ? (StrokedStyle)SelectionIndicatorExtentStyle.Clone(true) : SelectionIndicatorExtentStyle;
        destination.SelectionIndicatorStyle = deepCopy ? SelectionIndicatorStyle.Clone(true) : SelectionIndicatorStyle;
        destination.ActivePaneBackgroundStyle = deepCopy ? ActivePaneBackgroundStyle.Clone(true) : ActivePaneBackgroundStyle;
        destination.Aspect = Aspect;
        destination.VertexEditingThreshold = VertexEditingThreshold;
        destination.UseDoubleClickToEraseAnnotations = UseDoubleClickToEraseAnnotations;
        destination.IsToolRequiredToDoubleClickToErase = IsToolRequiredToDoubleClickToErase;
        // The presets are copied into a new array whether or not deepCopy is set, so after the
        // copy the two settings objects don't share an array.
        destination.ColorPresets = ColorPresets.ToArray();
        destination.SplitScreenGap = SplitScreenGap;
        destination.ScrollingPageGap = ScrollingPageGap;
        destination.NudgeDegrees = NudgeDegrees;
        // The transition is cloned only with deepCopy and is otherwise shared; null stays null.
        destination.Transition = deepCopy ? (Transition?)Transition?.Clone(true) : Transition;
        destination.ShowDebugOverlays = ShowDebugOverlays;
        destination.IsRenderCacheEnabled = IsRenderCacheEnabled;
        destination.RenderQuality = RenderQuality;
        destination.MediaPrefetchCacheCount = MediaPrefetchCacheCount;
        destination.MediaTimeout = MediaTimeout;
        destination.MediaPrefetchDelay = MediaPrefetchDelay;
        destination.MediaHeight = MediaHeight;
        destination.CanvasHeight = CanvasHeight;
        destination.HitTolerance = HitTolerance;
        destination.MinVerticalResolution = MinVerticalResolution;
        destination.MaxVerticalResolution = MaxVerticalResolution;
        destination.MediaMaxPixelCount = MediaMaxPixelCount;
        destination.ResolutionChangeThreshold = ResolutionChangeThreshold;
        destination.IsPerDisplayDpiScalingEnabled = IsPerDisplayDpiScalingEnabled;
        destination.RoundedShapeSegments = RoundedShapeSegments;
        destination.MinZoomSize = MinZoomSize;
        // On the destination this assignment raises UndoLimitChanged when the limit differs.
        destination.UndoLimit = UndoLimit;
        destination.SuppressPdfAnnotations = SuppressPdfAnnotations;
        destination.CaptureVerticalResolution = CaptureVerticalResolution;
        destination.IsPaneContentLockedOnSave = IsPaneContentLockedOnSave;
        destination.IsHotkeyRequiredForScrolling = IsHotkeyRequiredForScrolling;
    }

    /// <summary>
    /// Compares the values a user can change in the preferences.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Only settings of the same generic base type can be equivalent; anything else, null
        // included, is not.
        if (other is not CanvasSettingsBase<TSelf> o)
            return false;

        // Only the listed values count, so two settings that differ just in HitTolerance, the tool
        // settings or the styles are equivalent. The aspect and render quality use their own
        // default comparison rather than the tolerance passed in, and ColorPresets must hold the
        // same colors in the same order.
        return Aspect.IsEquivalent(o.Aspect)
            && UseDoubleClickToEraseAnnotations == o.UseDoubleClickToEraseAnnotations
            && IsToolRequiredToDoubleClickToErase == o.IsToolRequiredToDoubleClickToErase
            && ColorPresets.SequenceEqual(o.ColorPresets)
            && UndoLimit == o.UndoLimit
            && IsRenderCacheEnabled == o.IsRenderCacheEnabled
            && ShowDebugOverlays == o.ShowDebugOverlays
            && RenderQuality.IsEquivalent(o.RenderQuality)
            && MediaPrefetchCacheCount == o.MediaPrefetchCacheCount
            && MediaTimeout == o.MediaTimeout
            && CaptureVerticalResolution == o.CaptureVerticalResolution
            && IsPaneContentLockedOnSave == o.IsPaneContentLockedOnSave
            && IsHotkeyRequiredForScrolling == o.IsHotkeyRequiredForScrolling
            && IsPerDisplayDpiScalingEnabled == o.IsPerDisplayDpiScalingEnabled;
    }
}
