/*
 * Keeps the presentation tool state: the selected tool, the tool before it, the last variant
 * chosen in each tool family, and one settings object per annotation kind. Setting Tool passes the
 * CanChangeTool gate and records PreviousTool. OnToolChanged then stores the variant and raises
 * the derived Is…Selected and ActiveToolColor notifications, followed by the ToolChanged event.
 * ActiveToolColor reads and writes the color of whichever settings object matches Tool. When a
 * subscribed settings object reports a color change, OnColorChanged briefly sets Tool to None and
 * back, so Tool listeners run again with the new color.
 */
namespace OblaRo.Settings;

public class PresentationToolSettings : Settings<PresentationToolSettings>
{
    #region Constructor
    
    public PresentationToolSettings() {
        
        // Sub-settings get their defaults before the handlers below are attached, so color events
        // raised while defaults are applied here are not handled; a later SetDefaults call runs
        // with the handlers attached.
        SetDefaults();
        
        // Raises the ActiveToolColor notification for the initial state; the reselect step depends
        // on Tool, which is still None at this point.
        OnColorChanged();
        
        // Thirteen color-bearing settings are watched, the same ones ActiveToolColor maps;
        // Callout, Invert and Blur settings are not subscribed, so their changes never start the
        // reselect cycle.
        HighlightSettings.ColorChanged += HandleColorChanged;
        RectangleSettings.ColorChanged += HandleColorChanged;
        EllipseSettings.ColorChanged += HandleColorChanged;
        PolygonSettings.ColorChanged += HandleColorChanged;
        FilledRectangleSettings.ColorChanged += HandleColorChanged;
        FilledEllipseSettings.ColorChanged += HandleColorChanged;
        FilledPolygonSettings.ColorChanged += HandleColorChanged;
        ArrowSettings.ColorChanged += HandleColorChanged;
        FreehandSettings.ColorChanged += HandleColorChanged;
        LineSettings.ColorChanged += HandleColorChanged;
        TextSettings.ColorChanged += HandleColorChanged;
        RedactSettings.ColorChanged += HandleColorChanged;
        StampSettings.ColorChanged += HandleColorChanged;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Sealed, so the call from the constructor cannot run a derived override on a partly built
    /// object. It resets all sixteen annotation settings and PreviousTool, but leaves Tool,
    /// CanChangeTool, the Active…Tool variants and MostRecentDrawingTool as they are.
    /// </summary>
    public sealed override void SetDefaults() {
        
        CalloutSettings.SetDefaults();
        InvertSettings.SetDefaults();
        BlurSettings.SetDefaults();
        HighlightSettings.SetDefaults();
        RectangleSettings.SetDefaults();
        EllipseSettings.SetDefaults();
        PolygonSettings.SetDefaults();
        FilledRectangleSettings.SetDefaults();
        FilledEllipseSettings.SetDefaults();
        FilledPolygonSettings.SetDefaults();
        ArrowSettings.SetDefaults();
        FreehandSettings.SetDefaults();
        LineSettings.SetDefaults();
        TextSettings.SetDefaults();
        RedactSettings.SetDefaults();
        StampSettings.SetDefaults();
        
        // PreviousTool has a private setter and no notification is raised here, unlike in the Tool
        // setter, which follows its assignment with OnPropertyChanged.
        PreviousTool = Drawing.PresentationTool.None;
    }

    /// <summary>
    /// Copies the tool state, then each annotation settings object into the destination's existing
    /// instance; those properties are get-only, so the destination keeps its own objects and its
    /// color handlers stay attached. deepCopy is passed through to each.
    /// </summary>
    public override void CopyTo(PresentationToolSettings destination, bool deepCopy = false) {

        // Goes through the destination's Tool setter, so it is dropped if the destination's
        // CanChangeTool is false before that flag is copied two lines down; otherwise it runs the
        // destination's OnToolChanged, updating its variants, notifications and ToolChanged event.
        destination.Tool                    = Tool;
        // Assigned after Tool because the Tool setter has just set the destination's PreviousTool
        // to its replaced value; this line overwrites that with the source's value.
        destination.PreviousTool            = PreviousTool;
        destination.CanChangeTool           = CanChangeTool;
        destination.ActiveZoomTool          = ActiveZoomTool;
        destination.ActiveRectangleTool     = ActiveRectangleTool;
        destination.ActiveEllipseTool       = ActiveEllipseTool;
        destination.ActivePolygonTool       = ActivePolygonTool;
        destination.ActiveLineTool          = ActiveLineTool;
        destination.ActiveBlurTool          = ActiveBlurTool;
        
        // The setter throws on null, so a source whose Tool has no color skips this; otherwise the
        // color is written into the settings object matching the destination's current Tool.
        if (ActiveToolColor != null)
            destination.ActiveToolColor     = ActiveToolColor;
        
        destination.MostRecentDrawingTool   = MostRecentDrawingTool;
        
        // Copy Annotations
        
        CalloutSettings.CopyTo(destination.CalloutSettings, deepCopy);
        
        HighlightSettings.CopyTo(destination.HighlightSettings, deepCopy);
        RectangleSettings.CopyTo(destination.RectangleSettings, deepCopy);
        EllipseSettings.CopyTo(destination.EllipseSettings, deepCopy);
        PolygonSettings.CopyTo(destination.PolygonSettings, deepCopy);
        FilledRectangleSettings.CopyTo(destination.FilledRectangleSettings, deepCopy);
        FilledEllipseSettings.CopyTo(destination.FilledEllipseSettings, deepCopy);
        FilledPolygonSettings.CopyTo(destination.FilledPolygonSettings, deepCopy);
        
        InvertSettings.CopyTo(destination.InvertSettings, deepCopy);
        RedactSettings.CopyTo(destination.RedactSettings, deepCopy);
        ArrowSettings.CopyTo(destination.ArrowSettings, deepCopy);
        FreehandSettings.CopyTo(destination.FreehandSettings, deepCopy);
        LineSettings.CopyTo(destination.LineSettings, deepCopy);
        BlurSettings.CopyTo(destination.BlurSettings, deepCopy);
        TextSettings.CopyTo(destination.TextSettings, deepCopy);
        StampSettings.CopyTo(destination.StampSettings, deepCopy);
    }
    
    public override bool IsEquivalent(object other, Tolerance tolerance) {
        
        return base.IsEquivalent(other, tolerance);
    }

    /// <summary>
    /// Called from the Tool setter after the new value is stored. For example, Tool = FilledEllipse
    /// sets ActiveEllipseTool = FilledEllipse, so ActiveEllipseSettings becomes
    /// FilledEllipseSettings; being a drawing tool, it also sets MostRecentDrawingTool =
    /// FilledEllipse.
    /// </summary>
    protected void OnToolChanged() {

        var value = Tool;

        // Selecting None keeps every remembered variant and MostRecentDrawingTool, so the family
        // handlers can restore the last choice; the notifications below still run.
        if (value != Drawing.PresentationTool.None) {
            
            if (IsAnyZoomToolSelected) {
                ActiveZoomTool = value;
            }
            
            if (IsAnyRectangleToolSelected) {
                ActiveRectangleTool = value;
            }
            
            if (IsAnyEllipseToolSelected) {
                ActiveEllipseTool = value;
            }
            
            if (IsAnyPolygonToolSelected) {
                ActivePolygonTool = value;
            }
            
            if (IsAnyLineToolSelected) {
                ActiveLineTool = value;
            }
            
            if (IsAnyBlurToolSelected) {
                ActiveBlurTool = value;
            }
            
            // Highlight, Text, Stamp, Select and the zoom and blur tools leave
            // MostRecentDrawingTool unchanged.
            if (IsDrawingTool) {
                
                MostRecentDrawingTool = Tool;
            }
        }
        
        // The Is…Selected values and ActiveToolColor are computed from Tool and have no backing
        // store, so they are announced here on every real tool change.
        OnPropertyChanged(nameof(IsAnyZoomToolSelected));
        OnPropertyChanged(nameof(IsZoomToolSelected));
        OnPropertyChanged(nameof(IsAnyRectangleToolSelected));
        OnPropertyChanged(nameof(IsAnyEllipseToolSelected));
        OnPropertyChanged(nameof(IsAnyPolygonToolSelected));
        OnPropertyChanged(nameof(IsAnyLineToolSelected));
        OnPropertyChanged(nameof(IsAnyBlurToolSelected));
        OnPropertyChanged(nameof(IsCalloutToolSelected));
        OnPropertyChanged(nameof(IsSelectToolSelected));
        OnPropertyChanged(nameof(IsHighlightToolSelected));
        OnPropertyChanged(nameof(IsTextToolSelected));
        OnPropertyChanged(nameof(IsRedactToolSelected));
        OnPropertyChanged(nameof(IsStampToolSelected));
        OnPropertyChanged(nameof(ActiveToolColor));
        
        // Raised after PreviousTool is already updated, so handlers see both the new Tool and its
        // predecessor.
        Notifier.RaiseEvent(ToolChanged);
    }
    
    /// <summary>
    /// Runs for each ColorChanged event of a subscribed settings object, and once from the
    /// constructor.
    /// </summary>
    private void OnColorChanged() {
        
        OnPropertyChanged(nameof(ActiveToolColor));
        
        var tool = Tool;
        
        // For a tool without a color, the ActiveToolColor notification above is the only effect.
        if(!tool.HasColor())
            return;

        // The steps resume on the calling thread's context when it has one; each step is skipped
        // if the tool was changed meanwhile, and if CanChangeTool is false by then, both
        // assignments are ignored.
        async Task ReselectAsync() {
            // Timeline for one change at 0 ms with Tool = Line: at about 250 ms Tool becomes None
            // (PreviousTool = Line), and at about 500 ms Tool is Line again (PreviousTool = None),
            // so the tool selected before Line is no longer in PreviousTool.
            await Task.Delay(250);
            if (Tool != tool)
                return;
            Tool = Drawing.PresentationTool.None;
            await Task.Delay(250);
            if (Tool == Drawing.PresentationTool.None)
                Tool = tool;
        }

        // Not awaited, and each call starts its own sequence. With changes at 0 and 100 ms, the
        // first sets None at 250 ms; the second finds Tool no longer equal to its captured tool at
        // 350 ms and stops; the first restores the tool at 500 ms.
        _ = ReselectAsync();
    }
    
    #endregion

    #region Event Handling

    /// <summary>
    /// Raised at the end of OnToolChanged after every real Tool change, including changes to None.
    /// </summary>
    public event EventHandler? ToolChanged;

    private void HandleColorChanged(object? sender, EventArgs e) {
        
        OnColorChanged();    
    }
    
    /// <summary>
    /// Each family handler selects a tool: callout, highlight, text, redact and stamp use one fixed
    /// tool, while rectangle, ellipse, polygon, line and blur use the last remembered variant. All
    /// go through the Tool setter and its CanChangeTool gate.
    /// </summary>
    private void HandleCalloutChanged(object? sender, EventArgs e) {
        
        Tool = Drawing.PresentationTool.Callout;
    }
    
    private void HandleHighlightChanged(object? sender, EventArgs e) {
        
        Tool = Drawing.PresentationTool.Highlight;
    }
    
    private void HandleRectangleChanged(object? sender, EventArgs e) {
        
        // ActiveRectangleTool starts as Rectangle, so before any variant has been chosen this
        // selects the unfilled rectangle; after FilledRectangle was used it selects
        // FilledRectangle.
        Tool = ActiveRectangleTool;
    }
    
    private void HandleEllipseChanged(object? sender, EventArgs e) {
        
        Tool = ActiveEllipseTool;
    }
    
    private void HandlePolygonChanged(object? sender, EventArgs e) {
        
        Tool = ActivePolygonTool;
    }
    
    private void HandleLineChanged(object? sender, EventArgs e) {
        
        Tool = ActiveLineTool;
    }
    
    private void HandleBlurChanged(object? sender, EventArgs e) {
        
        // ActiveBlurTool starts as Obscure and follows whichever of Focus or Obscure was last
        // selected.
        Tool = ActiveBlurTool;
    }

    private void HandleTextChanged(object? sender, EventArgs e) {
        
        Tool = Drawing.PresentationTool.Text;
    }
    
    private void HandleRedactChanged(object? sender, EventArgs e) {
        
        Tool = Drawing.PresentationTool.Redact;
    }
    
    private void HandleStampChanged(object? sender, EventArgs e) {
        
        Tool = Drawing.PresentationTool.Stamp;
    }
    
    #endregion

    #region Parameters
    
    /// <summary>
    /// Each settings object is created once and never replaced; SetDefaults and CopyTo act on these
    /// instances in place, which keeps the constructor's ColorChanged subscriptions valid.
    /// </summary>
    public CalloutAnnotationSettings     CalloutSettings          { get; } = new();
    public HighlightAnnotationSettings   HighlightSettings        { get; } = new();
    /// <summary>
    /// Rectangle, Ellipse and Polygon share the stroked type; the Filled variants below are
    /// returned through the Active…Settings properties as StrokedAnnotationSettings.
    /// </summary>
    public StrokedAnnotationSettings     RectangleSettings        { get; } = new();
    public StrokedAnnotationSettings     EllipseSettings          { get; } = new();
    public StrokedAnnotationSettings     PolygonSettings          { get; } = new();
    public FilledAnnotationSettings      FilledRectangleSettings  { get; } = new();
    public FilledAnnotationSettings      FilledEllipseSettings    { get; } = new();
    public FilledAnnotationSettings      FilledPolygonSettings    { get; } = new();
    public InvertAnnotationSettings      InvertSettings           { get; } = new();
    public RedactAnnotationSettings      RedactSettings           { get; } = new();
    /// <summary>
    /// Arrow, Freehand and Line each have their own instance, so their colors are kept apart.
    /// </summary>
    public LineAnnotationSettings        ArrowSettings            { get; } = new();
    public LineAnnotationSettings        FreehandSettings         { get; } = new();
    public LineAnnotationSettings        LineSettings             { get; } = new();
    public BlurAnnotationSettings        BlurSettings             { get; } = new();
    public TextAnnotationSettings        TextSettings             { get; } = new();
    public StampAnnotationSettings       StampSettings            { get; } = new();
    
    #endregion

    /// <summary>
    /// Decides whether OnToolChanged updates MostRecentDrawingTool; Highlight, Text, Stamp and the
    /// zoom and blur tools are not in the list.
    /// </summary>
    public bool IsDrawingTool => Tool.EqualsAny(
        Drawing.PresentationTool.Line, Drawing.PresentationTool.Arrow, Drawing.PresentationTool.Freehand,
        Drawing.PresentationTool.Ellipse, Drawing.PresentationTool.FilledEllipse,
        Drawing.PresentationTool.Polyline, Drawing.PresentationTool.FilledPolygon,
        Drawing.PresentationTool.Rectangle, Drawing.PresentationTool.FilledRectangle);
    
    #region Properties
    
    /// <summary>
    /// Starts as None, which has no family variant and no color entry.
    /// </summary>
    private Drawing.PresentationTool _tool = Drawing.PresentationTool.None;
    public Drawing.PresentationTool Tool {
        
        get => _tool;
        set {
            
            // While locked, assignments from any source, including CopyTo, the family handlers and
            // the color reselect, are ignored without notice.
            if (!CanChangeTool)
                return;
            
            // Assigning the current value stops here: PreviousTool stays unchanged and no
            // notification or ToolChanged event is raised.
            if (!Notifier.SetProperty(ref _tool, value, out var oldValue))
                return;
            
            // Set before OnToolChanged so ToolChanged handlers can read the predecessor; for
            // example, Arrow followed by Text leaves PreviousTool = Arrow.
            PreviousTool = oldValue;
            
            OnToolChanged();
            
            OnPropertyChanged(nameof(Tool));
            OnPropertyChanged(nameof(PreviousTool));
        }
    }
    
    /// <summary>
    /// Changed by the Tool setter (to the replaced value), by SetDefaults (to None) and by CopyTo.
    /// </summary>
    public Drawing.PresentationTool PreviousTool { get; private set; } = Drawing.PresentationTool.None;

    private bool _canChangeTool = true;
    /// <summary>
    /// Does not change Tool itself; it only decides whether later Tool assignments take effect.
    /// </summary>
    public bool CanChangeTool {
        
        get => _canChangeTool;
        set => Notifier.SetProperty(ref _canChangeTool, value);
    }

    /// <summary>
    /// This and the other Is…Selected setters discard the value; reads always follow Tool, and
    /// OnToolChanged raises their change notifications.
    /// </summary>
    public bool IsZoomToolSelected {
        
        get => Tool == Drawing.PresentationTool.Zoom;
        set { }
    }
    
    /// <summary>
    /// True for both Zoom and CropZoom, whereas IsZoomToolSelected is true only for Zoom.
    /// </summary>
    public bool IsAnyZoomToolSelected {
        
        get => Tool is Drawing.PresentationTool.Zoom or Drawing.PresentationTool.CropZoom;
        set { }
    }
    
    public bool IsCalloutToolSelected {
        
        get => Tool == Drawing.PresentationTool.Callout;
        set { }
    }
    
    public bool IsHighlightToolSelected {
        
        get => Tool == Drawing.PresentationTool.Highlight;
        set { }
    }
    
    public bool IsAnyLineToolSelected {
        
        get => Tool.EqualsAny(Drawing.PresentationTool.Freehand, Drawing.PresentationTool.Arrow, Drawing.PresentationTool.Line);
        set { }
    }
    
    public bool IsAnyBlurToolSelected {
        
        // OnToolChanged stores whichever of Focus or Obscure was selected in ActiveBlurTool.
        get => Tool is Drawing.PresentationTool.Focus or Drawing.PresentationTool.Obscure;
        set { }
    }
    
    public bool IsAnyRectangleToolSelected {
        
        get => Tool is Drawing.PresentationTool.Rectangle or Drawing.PresentationTool.FilledRectangle;
        set { }
    }
    
    public bool IsAnyEllipseToolSelected {
        
        get => Tool is Drawing.PresentationTool.Ellipse or Drawing.PresentationTool.FilledEllipse;
        set { }
    }
    
    public bool IsAnyPolygonToolSelected {
        
        // Polyline is paired with FilledPolygon as the unfilled polygon variant.
        get => Tool is Drawing.PresentationTool.Polyline or Drawing.PresentationTool.FilledPolygon;
        set { }
    }
    
    public bool IsTextToolSelected {
        
        get => Tool == Drawing.PresentationTool.Text;
        set { }
    }
    
    public bool IsRedactToolSelected {
        
        get => Tool == Drawing.PresentationTool.Redact;
        set { }
    }
    
    public bool IsSelectToolSelected {
        
        get => Tool == Drawing.PresentationTool.Select;
        set { }
    }
    
    public bool IsStampToolSelected {
        
        get => Tool == Drawing.PresentationTool.Stamp;
        set { }
    }
    
    /// <summary>
    /// Follows the remembered rectangle variant rather than the current Tool, so it stays
    /// meaningful while another tool is selected; any value other than FilledRectangle yields
    /// RectangleSettings.
    /// </summary>
    public StrokedAnnotationSettings ActiveRectangleSettings => ActiveRectangleTool switch {
        
        Drawing.PresentationTool.FilledRectangle => FilledRectangleSettings,
        _                                        => RectangleSettings
    };
    
    public StrokedAnnotationSettings ActiveEllipseSettings => ActiveEllipseTool switch {
        
        Drawing.PresentationTool.FilledEllipse   => FilledEllipseSettings,
        _                                        => EllipseSettings
    };
    
    public StrokedAnnotationSettings ActivePolygonSettings => ActivePolygonTool switch {
        
        Drawing.PresentationTool.FilledPolygon   => FilledPolygonSettings,
        _                                        => PolygonSettings
    };
    
    /// <summary>
    /// Line and any other value fall back to LineSettings; with the default ActiveLineTool of
    /// Freehand this returns FreehandSettings.
    /// </summary>
    public StrokedAnnotationSettings ActiveLineSettings => ActiveLineTool switch {
        
        Drawing.PresentationTool.Arrow           => ArrowSettings,
        Drawing.PresentationTool.Freehand        => FreehandSettings,
        _                                        => LineSettings
    };
    
    /// <summary>
    /// The zoom and blur variants have no paired settings property, so their setters do nothing
    /// beyond SetProperty.
    /// </summary>
    private Drawing.PresentationTool _activeZoomTool = Drawing.PresentationTool.Zoom;
    public Drawing.PresentationTool ActiveZoomTool {
        
        get => _activeZoomTool;
        set => Notifier.SetProperty(ref _activeZoomTool, value);
    }
    
    private Drawing.PresentationTool _activeRectangleTool = Drawing.PresentationTool.Rectangle;
    public Drawing.PresentationTool ActiveRectangleTool {
        
        get => _activeRectangleTool;
        set {

            // When the variant really changes, ActiveRectangleSettings is announced as well, since
            // it is derived from this value.
            if (!Notifier.SetProperty(ref _activeRectangleTool, value, out var oldValue))
                return;

            OnPropertyChanged(nameof(ActiveRectangleSettings));
            OnPropertyChanged(nameof(ActiveRectangleTool));
        }
    }
    
    private Drawing.PresentationTool _activeEllipseTool = Drawing.PresentationTool.Ellipse;
    public Drawing.PresentationTool ActiveEllipseTool {
        
        get => _activeEllipseTool;
        set {

            if (!Notifier.SetProperty(ref _activeEllipseTool, value, out var oldValue))
                return;
            
            OnPropertyChanged(nameof(ActiveEllipseSettings));
            OnPropertyChanged(nameof(ActiveEllipseTool));
        }
    }
    
    private Drawing.PresentationTool _activePolygonTool = Drawing.PresentationTool.Polyline;
    public Drawing.PresentationTool ActivePolygonTool {
        
        get => _activePolygonTool;
        set {

            if (!Notifier.SetProperty(ref _activePolygonTool, value, out var oldValue))
                return;
            
            OnPropertyChanged(nameof(ActivePolygonSettings));
            OnPropertyChanged(nameof(ActivePolygonTool));
        }
    }
    
    private Drawing.PresentationTool _activeLineTool = Drawing.PresentationTool.Freehand;
    public Drawing.PresentationTool ActiveLineTool {
        
        get => _activeLineTool;
        set {

            if (!Notifier.SetProperty(ref _activeLineTool, value, out var oldValue))
                return;
            
            OnPropertyChanged(nameof(ActiveLineSettings));
            OnPropertyChanged(nameof(ActiveLineTool));
        }
    }
    
    private Drawing.PresentationTool _activeBlurTool = Drawing.PresentationTool.Obscure;
    public Drawing.PresentationTool ActiveBlurTool {
        
        get => _activeBlurTool;
        set => Notifier.SetProperty(ref _activeBlurTool, value);
    }
    
    /// <summary>
    /// Reads and writes the color of the settings object for the current Tool; Redact maps to its
    /// FillColor instead of PredominantColor.
    /// </summary>
    public Color? ActiveToolColor {
        
        // Any tool without an entry, such as None, Callout, Select and the zoom and blur tools,
        // reads as null.
        get => Tool switch {
            
            Drawing.PresentationTool.Freehand           => FreehandSettings.PredominantColor,
            Drawing.PresentationTool.Line               => LineSettings.PredominantColor,
            Drawing.PresentationTool.Arrow              => ArrowSettings.PredominantColor,
            Drawing.PresentationTool.Highlight          => HighlightSettings.PredominantColor,
            Drawing.PresentationTool.Rectangle          => RectangleSettings.PredominantColor,
            Drawing.PresentationTool.FilledRectangle    => FilledRectangleSettings.PredominantColor,
            Drawing.PresentationTool.Ellipse            => EllipseSettings.PredominantColor,
            Drawing.PresentationTool.FilledEllipse      => FilledEllipseSettings.PredominantColor,
            Drawing.PresentationTool.Polyline           => PolygonSettings.PredominantColor,
            Drawing.PresentationTool.FilledPolygon      => FilledPolygonSettings.PredominantColor,
            Drawing.PresentationTool.Text               => TextSettings.PredominantColor,
            Drawing.PresentationTool.Stamp              => StampSettings.PredominantColor,
            Drawing.PresentationTool.Redact             => RedactSettings.FillColor,
            
            _ => null
        };
        set {

            // Null is rejected even when Tool has no color, which is why CopyTo checks for null
            // before assigning.
            if (value == null)
                throw new ArgumentNullException(nameof(ActiveToolColor));

            switch (Tool) {
            
                case Drawing.PresentationTool.Freehand:         FreehandSettings.PredominantColor        = value.Value;  break;
                case Drawing.PresentationTool.Line:             LineSettings.PredominantColor            = value.Value;  break;
                case Drawing.PresentationTool.Arrow:            ArrowSettings.PredominantColor           = value.Value;  break;
                case Drawing.PresentationTool.Highlight:        HighlightSettings.PredominantColor       = value.Value;  break;
                case Drawing.PresentationTool.Rectangle:        RectangleSettings.PredominantColor       = value.Value;  break;
                case Drawing.PresentationTool.FilledRectangle:  FilledRectangleSettings.PredominantColor = value.Value;  break;
                case Drawing.PresentationTool.Ellipse:          EllipseSettings.PredominantColor         = value.Value;  break;
                case Drawing.PresentationTool.FilledEllipse:    FilledEllipseSettings.PredominantColor   = value.Value;  break;
                case Drawing.PresentationTool.Polyline:         PolygonSettings.PredominantColor         = value.Value;  break;
                case Drawing.PresentationTool.FilledPolygon:    FilledPolygonSettings.PredominantColor   = value.Value;  break;
                case Drawing.PresentationTool.Text:             TextSettings.PredominantColor            = value.Value;  break;
                case Drawing.PresentationTool.Stamp:            StampSettings.PredominantColor           = value.Value;  break;
                case Drawing.PresentationTool.Redact:           RedactSettings.FillColor                 = value.Value;  break;

                // For tools without a color, the value is dropped and no notification follows.
                default:
                    return;
            }

            // The notification comes about 200 ms later from a thread-pool thread rather than the
            // caller's thread; the task is not awaited, so the setter returns first.
            _ = Task.Run(async () => {
                
                await Task.Delay(200);
                
                OnPropertyChanged(nameof(ActiveToolColor));
            });
        }
    }
    
    private Drawing.PresentationTool _mostRecentDrawTool = Drawing.PresentationTool.Ellipse;
    /// <summary>
    /// Set by OnToolChanged whenever a drawing tool is selected; None and non-drawing tools leave
    /// it unchanged, so it names the last drawing tool used.
    /// </summary>
    public Drawing.PresentationTool MostRecentDrawingTool {
        
        get => _mostRecentDrawTool;
        set => Notifier.SetProperty(ref _mostRecentDrawTool, value);
    }

    #endregion
}
