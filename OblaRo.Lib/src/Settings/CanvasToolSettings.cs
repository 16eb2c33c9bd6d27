using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for the tools of an annotation canvas.
    /// </summary>
    public class CanvasToolSettings : Settings<CanvasToolSettings>
    {
        #region FIELDS

        /// <summary>
        /// Backing field for <see cref="CanChangeTool"/>.
        /// </summary>
        private bool _canChangeTool = true;

        /// <summary>
        /// Backing field for <see cref="Tool"/>.
        /// </summary>
        private CanvasTool _tool;

        /// <summary>
        /// Backing field for <see cref="ActiveZoomTool"/>.
        /// </summary>
        private CanvasTool _activeZoomTool = CanvasTool.Zoom;

        /// <summary>
        /// Backing field for <see cref="ActiveRectangleTool"/>.
        /// </summary>
        private CanvasTool _activeRectangleTool = CanvasTool.Rectangle;

        /// <summary>
        /// Backing field for <see cref="ActiveEllipseTool"/>.
        /// </summary>
        private CanvasTool _activeEllipseTool = CanvasTool.Ellipse;

        /// <summary>
        /// Backing field for <see cref="ActivePolygonTool"/>.
        /// </summary>
        private CanvasTool _activePolygonTool = CanvasTool.Polyline;

        /// <summary>
        /// Backing field for <see cref="ActiveLineTool"/>.
        /// </summary>
        private CanvasTool _activeLineTool = CanvasTool.Freehand;

        /// <summary>
        /// Backing field for <see cref="ActiveBlurTool"/>.
        /// </summary>
        private CanvasTool _activeBlurTool = CanvasTool.Obscure;

        /// <summary>
        /// Backing field for <see cref="MostRecentDrawingTool"/>.
        /// </summary>
        private CanvasTool _mostRecentDrawTool = CanvasTool.Ellipse;

        #endregion

        #region EVENTS

        /// <summary>
        /// Raised when the value of <see cref="Tool"/> changes.
        /// </summary>
        public event EventHandler ToolChanged;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Constructs a <see cref="CanvasToolSettings"/> object.
        /// </summary>
        public CanvasToolSettings()
        {
            // SetDefaults is sealed because it is called here, before any derived constructor body
            // could run; an override would see a half-built object.
            SetDefaults();
            // Runs once before the color handlers are attached, so ActiveToolColor is announced
            // for the starting tool. If that tool has no color, nothing else happens.
            OnColorChanged();
            // Only these settings objects trigger a color refresh. Callout, invert and blur
            // settings are not subscribed, so their changes never reach OnColorChanged.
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
            ExhibitStickerSettings.ColorChanged += HandleColorChanged;
            RedactSettings.ColorChanged += HandleColorChanged;
            StampSettings.ColorChanged += HandleColorChanged;
        }

        #endregion

        #region METHODS

        /// <inheritdoc/>
        public sealed override void SetDefaults()
        {
            // Resets each tool's own settings but leaves Tool and the remembered tool of each
            // group unchanged. Only PreviousTool is cleared.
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
            ExhibitStickerSettings.SetDefaults();
            RedactSettings.SetDefaults();
            StampSettings.SetDefaults();
            CountdownTextSettings.SetDefaults();
            ScrollingTextSettings.SetDefaults();
            PreviousTool = CanvasTool.None;
        }

        /// <inheritdoc/>
        public override void CopyTo(
            CanvasToolSettings destination,
            bool deepCopy = false)
        {
            // Order matters here. Tool goes first because the destination's Tool setter overwrites
            // its PreviousTool and, through OnToolChanged, its group tools and
            // MostRecentDrawingTool. The lines after this one then replace those values with this
            // object's own.
            destination.Tool = Tool;
            // This must come after Tool. Otherwise the destination's Tool setter would overwrite
            // it with the destination's old tool.
            destination.PreviousTool = PreviousTool;
            // This is copied after Tool, so the Tool assignment above follows the destination's
            // old CanChangeTool. If that was false, the destination keeps its old Tool.
            destination.CanChangeTool = CanChangeTool;
            destination.ActiveZoomTool = ActiveZoomTool;
            destination.ActiveRectangleTool = ActiveRectangleTool;
            destination.ActiveEllipseTool = ActiveEllipseTool;
            destination.ActivePolygonTool = ActivePolygonTool;
            destination.ActiveLineTool = ActiveLineTool;
            destination.ActiveBlurTool = ActiveBlurTool;
            // The ActiveToolColor setter throws on null, so a tool without a color is skipped. The
            // value is written into whichever settings match the destination's current Tool. The
            // per-tool CopyTo calls below then overwrite that value again.
            if (ActiveToolColor.HasValue)
            {
                destination.ActiveToolColor = ActiveToolColor;
            }
            destination.MostRecentDrawingTool = MostRecentDrawingTool;

            // These copies run last, so the per-tool settings match this object even after the
            // ActiveToolColor write above.
            CalloutSettings.CopyTo(destination.CalloutSettings, deepCopy);
            HighlightSettings.CopyTo(destination.HighlightSettings, deepCopy);
            RectangleSettings.CopyTo(destination.RectangleSettings, deepCopy);
            EllipseSettings.CopyTo(destination.EllipseSettings, deepCopy);
            PolygonSettings.CopyTo(destination.PolygonSettings, deepCopy);
            FilledRectangleSettings.CopyTo(
                destination.FilledRectangleSettings,
                deepCopy);
            FilledEllipseSettings.CopyTo(
                destination.FilledEllipseSettings,
                deepCopy);
            FilledPolygonSettings.CopyTo(
                destination.FilledPolygonSettings,
                deepCopy);
            InvertSettings.CopyTo(destination.InvertSettings, deepCopy);
            RedactSettings.CopyTo(destination.RedactSettings, deepCopy);
            ArrowSettings.CopyTo(destination.ArrowSettings, deepCopy);
            FreehandSettings.CopyTo(destination.FreehandSettings, deepCopy);
            LineSettings.CopyTo(destination.LineSettings, deepCopy);
            BlurSettings.CopyTo(destination.BlurSettings, deepCopy);
            TextSettings.CopyTo(destination.TextSettings, deepCopy);
            ExhibitStickerSettings.CopyTo(
                destination.ExhibitStickerSettings,
                deepCopy);
            StampSettings.CopyTo(destination.StampSettings, deepCopy);
            CountdownTextSettings.CopyTo(destination.CountdownTextSettings, deepCopy);
            ScrollingTextSettings.CopyTo(destination.ScrollingTextSettings, deepCopy);
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(
            object other,
            Tolerance tolerance)
        {
            return base.IsEquivalent(other, tolerance);
        }

        /// <summary>
        /// Called when <see cref="Tool"/> changes.
        /// </summary>
        protected void OnToolChanged()
        {
            // Tool is read once so that every group test below sees the same value.
            CanvasTool tool = Tool;

            // None means no tool at all. It must not replace a group's remembered tool. Without
            // this check, the color refresh's brief switch to None would wipe what each group
            // recalls.
            if (tool != CanvasTool.None)
            {
                // Each group keeps the last member the user picked. For example, picking
                // FilledRectangle sets ActiveRectangleTool to FilledRectangle, and that value is
                // still there after the user moves on to Text.
                if (IsAnyZoomToolSelected)
                {
                    ActiveZoomTool = tool;
                }

                if (IsAnyRectangleToolSelected)
                {
                    ActiveRectangleTool = tool;
                }

                if (IsAnyEllipseToolSelected)
                {
                    ActiveEllipseTool = tool;
                }

                if (IsAnyPolygonToolSelected)
                {
                    ActivePolygonTool = tool;
                }

                if (IsAnyLineToolSelected)
                {
                    ActiveLineTool = tool;
                }

                if (IsAnyBlurToolSelected)
                {
                    ActiveBlurTool = tool;
                }

                // Only the nine shape and line tools listed in IsDrawingTool are recorded here.
                // Zoom, blur, text and similar tools leave the recorded tool unchanged.
                if (IsDrawingTool)
                {
                    MostRecentDrawingTool = Tool;
                }
            }

            // All selection flags are raised every time, because any change of Tool can flip more
            // than one of them. ActiveToolColor follows Tool as well.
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
            OnPropertyChanged(nameof(IsExhibitStickerToolSelected));
            OnPropertyChanged(nameof(IsRedactToolSelected));
            OnPropertyChanged(nameof(IsStampToolSelected));
            OnPropertyChanged(nameof(ActiveToolColor));

            // ToolChanged fires only after the group tools and the selection flags have been
            // updated, so handlers see the new state.
            Notifier.RaiseEvent(ToolChanged);
        }

        /// <summary>
        /// Called when the value of one of the settings objects'
        /// <see cref="AnnotationSettings.PredominantColor"/>
        /// changes.
        /// </summary>
        private void OnColorChanged()
        {
            // Raised first, so that bindings reading the color update even when the tool has no
            // color.
            OnPropertyChanged(nameof(ActiveToolColor));

            var tool = Tool;
            // Tools without a color skip the toggle below, so a color change never disturbs them.
            if (!tool.HasColor())
            {
                return;
            }

            // This forces a real Tool change so that anything listening to ToolChanged or Tool
            // reloads the new color. Tool is set to None after 250 ms, then back to the captured
            // tool 250 ms later. For those 250 ms, Tool reads None. After about 500 ms,
            // PreviousTool is None rather than the tool used before. The continuations run on the
            // caller's synchronization context when there is one. The captured tool is restored
            // only if this toggle set None and Tool still reads None. If CanChangeTool is false,
            // both assignments are ignored and no toggle happens.
            var scheduler = SynchronizationContext.Current != null
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Default;
            var toggled = false;
            Task
                .Delay(250)
                .ContinueWith(_ =>
                {
                    if (Tool == tool)
                    {
                        Tool = CanvasTool.None;
                        toggled = Tool == CanvasTool.None;
                    }
                }, scheduler)
                .ContinueWith(_ => Task
                    .Delay(250)
                    .ContinueWith(_2 =>
                    {
                        if (toggled && Tool == CanvasTool.None)
                        {
                            Tool = tool;
                        }
                    }, scheduler), scheduler);
        }

        /// <summary>
        /// Handles a color change in one of the settings objects.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleColorChanged(object sender, EventArgs e)
        {
            OnColorChanged();
        }

        /// <summary>
        /// Handles changes to <see cref="CalloutSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleCalloutChanged(object sender, EventArgs e)
        {
            Tool = CanvasTool.Callout;
        }

        /// <summary>
        /// Handles changes to <see cref="HighlightSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleHighlightChanged(object sender, EventArgs e)
        {
            Tool = CanvasTool.Highlight;
        }

        /// <summary>
        /// Handles changes to <see cref="RectangleSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleRectangleChanged(object sender, EventArgs e)
        {
            Tool = ActiveRectangleTool;
        }

        /// <summary>
        /// Handles changes to <see cref="EllipseSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleEllipseChanged(object sender, EventArgs e)
        {
            Tool = ActiveEllipseTool;
        }

        /// <summary>
        /// Handles changes to <see cref="PolygonSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandlePolygonChanged(object sender, EventArgs e)
        {
            Tool = ActivePolygonTool;
        }

        /// <summary>
        /// Handles changes to line tool settings.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleLineChanged(object sender, EventArgs e)
        {
            Tool = ActiveLineTool;
        }

        /// <summary>
        /// Handles changes to <see cref="BlurSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleBlurChanged(object sender, EventArgs e)
        {
            Tool = ActiveBlurTool;
        }

        /// <summary>
        /// Handles changes to <see cref="TextSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleTextChanged(object sender, EventArgs e)
        {
            Tool = CanvasTool.Text;
        }

        /// <summary>
        /// Handles changes to <see cref="ExhibitStickerSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleExhibitStickerChanged(
            object sender,
            EventArgs e)
        {
            Tool = CanvasTool.ExhibitSticker;
        }

        /// <summary>
        /// Handles changes to <see cref="RedactSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleRedactChanged(object sender, EventArgs e)
        {
            Tool = CanvasTool.Redact;
        }

        /// <summary>
        /// Handles changes to <see cref="StampSettings"/>.
        /// </summary>
        /// <param name="sender">
        /// Object associated with the event.
        /// </param>
        /// <param name="e">
        /// Arguments associated with the event.
        /// </param>
        private void HandleStampChanged(object sender, EventArgs e)
        {
            Tool = CanvasTool.Stamp;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets the annotation settings for the callout tool.
        /// </summary>
        public CalloutAnnotationSettings CalloutSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the highlight tool.
        /// </summary>
        public HighlightAnnotationSettings HighlightSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the rectangle tool.
        /// </summary>
        public StrokedAnnotationSettings RectangleSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the ellipse tool.
        /// </summary>
        public StrokedAnnotationSettings EllipseSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the polygon tool.
        /// </summary>
        public StrokedAnnotationSettings PolygonSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for filled rectangle tool.
        /// </summary>
        public FilledAnnotationSettings FilledRectangleSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the filled ellipse tool.
        /// </summary>
        public FilledAnnotationSettings FilledEllipseSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the filled polygon tool.
        /// </summary>
        public FilledAnnotationSettings FilledPolygonSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the invert tool.
        /// </summary>
        public InvertAnnotationSettings InvertSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the redact tool.
        /// </summary>
        public RedactAnnotationSettings RedactSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the arrow tool.
        /// </summary>
        public LineAnnotationSettings ArrowSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the freehand tool.
        /// </summary>
        public LineAnnotationSettings FreehandSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the line tool.
        /// </summary>
        public LineAnnotationSettings LineSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the blur tool.
        /// </summary>
        public BlurAnnotationSettings BlurSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the text tool.
        /// </summary>
        public TextAnnotationSettings TextSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the exhibit sticker tool.
        /// </summary>
        public ExhibitStickerSettings ExhibitStickerSettings { get; } = new();

        /// <summary>
        /// Gets the annotation settings for the stamp tool.
        /// </summary>
        public StampAnnotationSettings StampSettings { get; } = new();

        /// <summary>
        /// Gets the settings of countdown text for the countdown text tool.
        /// </summary>
        public BehavioralTextSettings CountdownTextSettings { get; } = new();

        /// <summary>
        /// Gets the settings of scrolling text for the scrolling text tool.
        /// </summary>
        public BehavioralTextSettings ScrollingTextSettings { get; } = new();

        #endregion

        #region PROPERTIES (Obscure)

        /// <summary>
        /// Gets whether or not the current docment has the ability to change
        /// tools.
        /// </summary>
        /// <seealso cref="Tool"/>
        public bool CanChangeTool
        {
            // When this is false, the Tool setter drops every assignment without notice, including
            // the color-refresh toggle and CopyTo.
            get => _canChangeTool;
            set => Notifier.SetProperty(ref _canChangeTool, value);
        }

        /// <summary>
        /// Gets whether or not the current tool is a drawing tools (line,
        /// arrow, freehand, ellipse, polyline, rectnalge, etc).
        /// </summary>
        /// <seealso cref="Tool"/>
        public bool IsDrawingTool => Tool.EqualsAny(
            CanvasTool.Line,
            CanvasTool.Arrow,
            CanvasTool.Freehand,
            CanvasTool.Ellipse,
            CanvasTool.FilledEllipse,
            CanvasTool.Polyline,
            CanvasTool.FilledPolygon,
            CanvasTool.Rectangle,
            CanvasTool.FilledRectangle);

        /// <summary>
        /// Gets or sets the current tool.
        /// </summary>
        public CanvasTool Tool
        {
            get => _tool;
            set
            {
                // A blocked change returns silently. PreviousTool, the group tools and the events
                // stay untouched.
                if (!CanChangeTool)
                {
                    return;
                }

                // An assignment of the same tool returns here, so OnToolChanged and ToolChanged
                // fire only on a real change.
                if (!Notifier.SetProperty(
                    ref _tool,
                    value,
                    out CanvasTool oldValue))
                {
                    return;
                }

                // PreviousTool is updated before OnToolChanged runs, so ToolChanged handlers can
                // already read both the old and the new tool.
                PreviousTool = oldValue;
                OnToolChanged();
                OnPropertyChanged(nameof(Tool));
                OnPropertyChanged(nameof(PreviousTool));
            }
        }

        /// <summary>
        /// Gets the previous value of <see cref="Tool"/>.
        /// </summary>
        public CanvasTool PreviousTool { get; private set; }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Zoom"/>.
        /// </summary>
        public bool IsZoomToolSelected
        {
            get => Tool == CanvasTool.Zoom;
            // The setter is empty and ignores writes, so a two-way binding can assign to this
            // property while the value still follows Tool only. The same holds for the other
            // selection flags below.
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is any zoom tool.
        /// </summary>
        public bool IsAnyZoomToolSelected
        {
            // CropZoom counts as a zoom tool here, but the exact-match flag above is true only for
            // Zoom.
            get => Tool == CanvasTool.Zoom || Tool == CanvasTool.CropZoom;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Callout" />.
        /// </summary>
        public bool IsCalloutToolSelected
        {
            get => Tool == CanvasTool.Callout;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Highlight" />.
        /// </summary>
        public bool IsHighlightToolSelected
        {
            get => Tool == CanvasTool.Highlight;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is a line tool.
        /// </summary>
        public bool IsAnyLineToolSelected
        {
            get => Tool.EqualsAny(
                CanvasTool.Freehand,
                CanvasTool.Arrow,
                CanvasTool.Line);
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is a blur tool.
        /// </summary>
        public bool IsAnyBlurToolSelected
        {
            // Focus and Obscure form the blur group. Obscure is the group's starting tool.
            get => Tool == CanvasTool.Focus || Tool == CanvasTool.Obscure;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is a rectangle tool.
        /// </summary>
        public bool IsAnyRectangleToolSelected
        {
            get => Tool == CanvasTool.Rectangle || Tool == CanvasTool.FilledRectangle;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is an ellipse tool.
        /// </summary>
        public bool IsAnyEllipseToolSelected
        {
            get => Tool == CanvasTool.Ellipse || Tool == CanvasTool.FilledEllipse;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is a polygon tool.
        /// </summary>
        public bool IsAnyPolygonToolSelected
        {
            get => Tool == CanvasTool.Polyline || Tool == CanvasTool.FilledPolygon;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Text"/>.
        /// </summary>
        public bool IsTextToolSelected
        {
            get => Tool == CanvasTool.Text;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is
        /// <see cref="CanvasTool.ExhibitSticker"/>.
        /// </summary>
        public bool IsExhibitStickerToolSelected
        {
            get => Tool == CanvasTool.ExhibitSticker;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Redact"/>.
        /// </summary>
        public bool IsRedactToolSelected
        {
            get => Tool == CanvasTool.Redact;
            set { }
        }

        /// <summary>
        /// Gets whether or not the selected tool is <see cref="CanvasTool.Select"/>.
        /// </summary>
        public bool IsSelectToolSelected
        {
            get => Tool == CanvasTool.Select;
            set { }
        }

        /// <summary>
        /// Gets or stets whether or not <see cref="CanvasTool.Stamp"/> is active
        /// </summary>
        public bool IsStampToolSelected
        {
            get => Tool == CanvasTool.Stamp;
            set { }
        }

        /// <summary>
        /// Gets the active rectangle settings.
        /// </summary>
        public StrokedAnnotationSettings ActiveRectangleSettings =>
            ActiveRectangleTool == CanvasTool.FilledRectangle
            ? FilledRectangleSettings
            : RectangleSettings;

        /// <summary>
        /// Gets the active ellipse tool settings.
        /// </summary>
        public StrokedAnnotationSettings ActiveEllipseSettings =>
            ActiveEllipseTool == CanvasTool.FilledEllipse
            ? FilledEllipseSettings
            : EllipseSettings;

        /// <summary>
        /// Gets the active polygon tool settings.
        /// </summary>
        public StrokedAnnotationSettings ActivePolygonSettings =>
            ActivePolygonTool == CanvasTool.FilledPolygon
            ? FilledPolygonSettings
            : PolygonSettings;

        /// <summary>
        /// Gets the active line tool settings.
        /// </summary>
        public StrokedAnnotationSettings ActiveLineSettings =>
            ActiveLineTool switch
            {
                CanvasTool.Arrow => ArrowSettings,
                CanvasTool.Freehand => FreehandSettings,
                _ => LineSettings,
            };

        /// <summary>
        /// Gets or sets the active zoom tool, even if a zoom tool isn't actively
        /// being used.
        /// </summary>
        public CanvasTool ActiveZoomTool
        {
            get => _activeZoomTool;
            set => Notifier.SetProperty(ref _activeZoomTool, value);
        }

        /// <summary>
        /// Gets or sets the active rectangle tool, even if a rectangle tool
        /// isn't actively being used.
        /// </summary>
        public CanvasTool ActiveRectangleTool
        {
            get => _activeRectangleTool;
            set
            {
                if (!Notifier.SetProperty(ref _activeRectangleTool, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ActiveRectangleSettings));
                OnPropertyChanged(nameof(ActiveRectangleTool));
            }
        }

        /// <summary>
        /// Gets or sets the active ellipse tool, even if a ellipse tool
        /// isn't actively being used.
        /// </summary>
        public CanvasTool ActiveEllipseTool
        {
            get => _activeEllipseTool;
            set
            {
                if (!Notifier.SetProperty(ref _activeEllipseTool, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ActiveEllipseSettings));
                OnPropertyChanged(nameof(ActiveEllipseTool));
            }
        }

        /// <summary>
        /// Gets or sets the active polygon tool, even if a polygon tool
        /// isn't actively being used.
        /// </summary>
        public CanvasTool ActivePolygonTool
        {
            get => _activePolygonTool;
            set
            {
                if (!Notifier.SetProperty(ref _activePolygonTool, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ActivePolygonSettings));
                OnPropertyChanged(nameof(ActivePolygonTool));
            }
        }

        /// <summary>
        /// Gets or sets the active line tool, even if a line tool isn't
        /// actively being used.
        /// </summary>
        public CanvasTool ActiveLineTool
        {
            get => _activeLineTool;
            set
            {
                if (!Notifier.SetProperty(ref _activeLineTool, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(ActiveLineSettings));
                OnPropertyChanged(nameof(ActiveLineTool));
            }
        }

        /// <summary>
        /// Gets or sets the active blur tool, even if a blur tool isn't
        /// actively being used.
        /// </summary>
        public CanvasTool ActiveBlurTool
        {
            get => _activeBlurTool;
            set => Notifier.SetProperty(ref _activeBlurTool, value);
        }

        /// <summary>
        /// Gets or sets the predominate color of the active tool.
        /// </summary>
        public Color? ActiveToolColor
        {
            get => Tool switch
            {
                CanvasTool.Freehand => FreehandSettings.PredominantColor,
                CanvasTool.Line => LineSettings.PredominantColor,
                CanvasTool.Arrow => ArrowSettings.PredominantColor,
                CanvasTool.Highlight => HighlightSettings.PredominantColor,
                CanvasTool.Rectangle => RectangleSettings.PredominantColor,
                CanvasTool.FilledRectangle => FilledRectangleSettings.PredominantColor,
                CanvasTool.Ellipse => EllipseSettings.PredominantColor,
                CanvasTool.FilledEllipse => FilledEllipseSettings.PredominantColor,
                CanvasTool.Polyline => PolygonSettings.PredominantColor,
                CanvasTool.FilledPolygon => FilledPolygonSettings.PredominantColor,
                CanvasTool.Text => TextSettings.PredominantColor,
                CanvasTool.ExhibitSticker => ExhibitStickerSettings.PredominantColor,
                CanvasTool.Stamp => StampSettings.PredominantColor,
                CanvasTool.Redact => RedactSettings.FillColor,
                _ => null
            };
            // Null is rejected, because every per-tool color below takes a non-null value.
            set
            {
                // For the redact tool, the fill color stands for its color, both when read and
                // when written.
                if (!value.HasValue)
                {
                    throw new ArgumentNullException(nameof(ActiveToolColor));
                }

                switch (Tool)
                {
                    case CanvasTool.Freehand:
                        FreehandSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Line:
                        LineSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Arrow:
                        ArrowSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Highlight:
                        HighlightSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Rectangle:
                        RectangleSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.FilledRectangle:
                        FilledRectangleSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Ellipse:
                        EllipseSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.FilledEllipse:
                        FilledEllipseSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Polyline:
                        PolygonSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.FilledPolygon:
                        FilledPolygonSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Text:
                        TextSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.ExhibitSticker:
                        ExhibitStickerSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Stamp:
                        StampSettings.PredominantColor = value.Value;
                        break;
                    case CanvasTool.Redact:
                        RedactSettings.FillColor = value.Value;
                        break;
                    // A tool with no color ignores the write and raises no change notification.
                    default:
                        return;
                }

                // Fire a property changed event after a small delay, so that
                // any binding to it refreshes.
                Task.Run(async () =>
                {
                    // The delay lets the per-tool ColorChanged handling run before this
                    // notification. It is raised from a thread-pool thread, not the caller's
                    // thread.
                    await Task.Delay(200);
                    OnPropertyChanged(nameof(ActiveToolColor));
                });
            }
        }

        /// <summary>
        /// Gets or sets the most recent drawing tool.
        /// </summary>
        public CanvasTool MostRecentDrawingTool
        {
            get => _mostRecentDrawTool;
            set => Notifier.SetProperty(ref _mostRecentDrawTool, value);
        }

        #endregion
    }
}
