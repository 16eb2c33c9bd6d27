/*
 * Gathers the presentation-wide settings. These are scalar flags for media prefetching, display
 * matching, error suppression and publish restrictions, plus get-only child settings objects for
 * the border, the waveforms, the transcript text, both toolbars, the status bar and the aspect and
 * transition option lists. The constructor runs SetDefaults, which resets the base, sets the
 * flags, then resets or fills each child and rebuilds the two option lists, whose entries write
 * Aspect or Transition through lambdas. CopyTo assigns scalar values and then asks each child to
 * copy itself into the destination's matching child. IsEquivalent checks the children first and
 * the scalars after, returning false at the first mismatch.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Models;
using OblaRo.Spatial;
using System.Collections.Immutable;
using System.Security.Cryptography.X509Certificates;
using OblaRo.Graphics.Text;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for presentation display
    /// </summary>
    public class PresentationSettings : CanvasSettingsBase<PresentationSettings>
    {
        /// <summary>
        /// Backing fields for the scalar settings. _reduceIndicatorIntensity backs
        /// ReduceBackgroundIndicatorIntensity and _confirmClosePresentation backs
        /// ConfirmWhenClosingPresentation, so field and property names do not match one to one.
        /// </summary>
        private bool _autoPrefetchMedia;
        private bool _autoAddPresentedMediaToTargetNotebook;
        private float _displayMatchThreshold;
        private bool _reduceIndicatorIntensity;
        private bool _confirmClosePresentation;
        private bool _suppressErrorsWhenPresenting;
        private PublishRestrictions _publishRestrictions;
        /// <summary>
        /// Starts as the shared empty array rather than null, so RecentDisplays can be read before
        /// SetDefaults runs; SetDefaults then assigns the same empty array again.
        /// </summary>
        private IReadOnlyArray<PresentationDisplayInfo> _recentDisplays = ReadOnlyArray<PresentationDisplayInfo>.Empty;

        #region ================== Constructor

        /// <summary>
        /// Create a new instance.
        /// </summary>
        public PresentationSettings() : base()
        {
            // SetDefaults is sealed, so this call runs the override below. The child settings it
            // resets come from property initializers, which run before the constructor body, so
            // none of them is null here.
            SetDefaults();
        }

        #endregion

        #region ================== Public properties

        /// <summary>
        /// Displays recently used by this instance
        /// </summary>
        public IReadOnlyArray<PresentationDisplayInfo> RecentDisplays
        {
            get => _recentDisplays;
            // The list is read-only, so it changes only when a whole new array is assigned here,
            // and that reference replaces the old one through Notifier.SetProperty.
            set => Notifier.SetProperty(ref _recentDisplays, value);
        }

        /// <summary>
        /// Get if media is automatically prefetched for presentation.
        /// </summary>
        public bool AutoPrefetchMedia
        {
            get => _autoPrefetchMedia;
            set => Notifier.SetProperty(ref _autoPrefetchMedia, value);
        }

        /// <summary>
        /// Percentage similarity in spatial position for presentation display
        /// to be recognized as the same display, from 0 to 1
        /// </summary>
        public float DisplayMatchThreshold
        {
            get => _displayMatchThreshold;
            // The setter stores any float without clamping, so keeping the value within the 0 to 1
            // range given in the summary is up to callers.
            set => Notifier.SetProperty(ref _displayMatchThreshold, value);
        }

        /// <summary>
        /// Shows a placeholder background when presentation is inactive if reduced.
        /// Otherwise, a shade is shown.
        /// </summary>
        public bool ReduceBackgroundIndicatorIntensity
        {
            get => _reduceIndicatorIntensity;
            set => Notifier.SetProperty(ref _reduceIndicatorIntensity, value);
        }

        /// <summary>
        /// Adds media that is presented to the notebook selected as the target
        /// for presentations if it is not already present
        /// </summary>
        public bool AutoAddPresentedMediaToTargetNotebook
        {
            get => _autoAddPresentedMediaToTargetNotebook;
            set => Notifier.SetProperty(ref _autoAddPresentedMediaToTargetNotebook, value);
        }

        /// <summary>
        /// Get if a confirmation request is provided when closing a presentation
        /// </summary>
        public bool ConfirmWhenClosingPresentation
        {
            get => _confirmClosePresentation;
            set => Notifier.SetProperty(ref _confirmClosePresentation, value);
        }

        /// <summary>
        /// Get if errors should be suppressed when a presentation session is active
        /// </summary>
        public bool SuppressErrorsWhenPresenting
        {
            get => _suppressErrorsWhenPresenting;
            set => Notifier.SetProperty(ref _suppressErrorsWhenPresenting, value);
        }

        /// <summary>
        /// Restrictions for publication changes
        /// </summary>
        public PublishRestrictions PublishRestrictions
        {
            get => _publishRestrictions;
            set
            {
                // This overload of SetProperty returns a bool. When it returns false the setter
                // stops and no change notices are raised. Otherwise OnPropertyChanged runs for the
                // derived IsPublishRestrictedToAdmittedOnly and then for this property.
                if (!Notifier.SetProperty(ref _publishRestrictions, value, out _))
                    return;

                OnPropertyChanged(nameof(IsPublishRestrictedToAdmittedOnly));
                OnPropertyChanged(nameof(PublishRestrictions));
            }
        }

        /// <summary>
        /// Restrict publication changes to audience.
        /// If false, changes to publication go directly live.
        /// If true, changes to publication must be admitted by owner before being live.
        /// </summary>
        public bool IsPublishRestrictedToAdmittedOnly
        {
            // Reads a single bit of the flags: true whenever Flag_Admitted is set, whatever other
            // flags are present.
            get => (PublishRestrictions & PublishRestrictions.Flag_Admitted) == PublishRestrictions.Flag_Admitted;
            // Sets or clears only the Flag_Admitted bit and writes the result back through
            // PublishRestrictions, so both change notices come from that setter. For example,
            // starting from None, true gives Flag_Admitted, and false afterwards gives None again;
            // any other bits stay as they were.
            set => PublishRestrictions = value ? PublishRestrictions | PublishRestrictions.Flag_Admitted : PublishRestrictions & ~PublishRestrictions.Flag_Admitted;
        }

        /// <summary>
        /// Drawing style of border around presentation area
        /// </summary>
        public StrokedStyle PresentationBorderStyle { get; } = new StrokedStyle();

        /// <summary>
        /// Options for aspect
        /// </summary>
        public Options<Aspect> AspectOptions { get; } = new Options<Aspect>();

        /// <summary>
        /// Options for transitions
        /// </summary>
        public Options<Transition> TransitionOptions { get; } = new Options<Transition>();

        /// <summary>
        /// Settings to use for transcript text in media
        /// </summary>
        public ScrollingTextSettings TranscriptTextSettings { get; } = new ScrollingTextSettings();

        /// <summary>
        /// Settings for waveform display in presentation
        /// </summary>
        public WaveformSettings PresentationWaveformSettings { get; } = new WaveformSettings();

        /// <summary>
        /// Settings for waveform display in studio
        /// </summary>
        public WaveformSettings ViewerWaveformSettings { get; } = new WaveformSettings();

        /// <summary>
        /// Settings for viewer toolbar
        /// </summary>
        public ViewerToolbarSettings ViewerToolbarSettings { get; } = new ViewerToolbarSettings();
        
        /// <summary>
        /// Settings for toolbar behind presentation
        /// </summary>
        public PresentationDisplayToolbarSettings PresentationToolbarSettings { get; } = new PresentationDisplayToolbarSettings();

        /// <summary>
        /// Settings for presenter status bar and notebook status area
        /// </summary>
        public PresentationStatusBarSettings StatusBarSettings { get; } = new PresentationStatusBarSettings();

        #endregion

        #region ================== Public methods

        /// <inheritdoc/>
        public override void CopyTo(PresentationSettings destination, bool deepCopy = false)
        {
            // The base copy runs first, then the scalar values, then the child settings.
            base.CopyTo(destination, deepCopy);

            destination.SuppressErrorsWhenPresenting = SuppressErrorsWhenPresenting;
            destination.PublishRestrictions = PublishRestrictions;
            destination.ConfirmWhenClosingPresentation = ConfirmWhenClosingPresentation;
            destination.AutoPrefetchMedia = AutoPrefetchMedia;
            destination.DisplayMatchThreshold = DisplayMatchThreshold;
            // RecentDisplays is assigned as it stands, not through a CopyTo, whatever deepCopy
            // says, so both instances end up holding the same array.
            destination.RecentDisplays = RecentDisplays;

            // The child properties are get-only, so each child copies its values into the
            // destination's existing child instead of having its reference swapped. Each call
            // passes deepCopy on.
            PresentationBorderStyle.CopyTo(destination.PresentationBorderStyle, deepCopy);
            ViewerToolbarSettings.CopyTo(destination.ViewerToolbarSettings, deepCopy);
            PresentationToolbarSettings.CopyTo(destination.PresentationToolbarSettings, deepCopy);
            StatusBarSettings.CopyTo(destination.StatusBarSettings, deepCopy);
            TranscriptTextSettings.CopyTo(destination.TranscriptTextSettings, deepCopy);
            PresentationWaveformSettings.CopyTo(destination.PresentationWaveformSettings, deepCopy);
            ViewerWaveformSettings.CopyTo(destination.ViewerWaveformSettings, deepCopy);
        }

        /// <inheritdoc/>
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            // Base values are compared first, and a mismatch there ends the check.
            if (!base.IsEquivalent(other, tolerance))
                return false;

            // A null other, or an object of another type, fails the pattern and returns false.
            if (other is not PresentationSettings o)
                return false;

            // Each child comparison is called on the other instance's child, with this instance's
            // child as the argument, and gets the same tolerance.
            if (!o.PresentationToolbarSettings.IsEquivalent(PresentationToolbarSettings, tolerance))
                return false;

            if (!o.ViewerToolbarSettings.IsEquivalent(ViewerToolbarSettings, tolerance))
                return false;
            
            if (!o.StatusBarSettings.IsEquivalent(StatusBarSettings, tolerance))
                return false;

            if (!o.PresentationBorderStyle.IsEquivalent(PresentationBorderStyle, tolerance))
                return false;

            if (!o.TranscriptTextSettings.IsEquivalent(TranscriptTextSettings, tolerance))
                return false;

            if (!o.PresentationWaveformSettings.IsEquivalent(PresentationWaveformSettings, tolerance))
                return false;

            if (!o.ViewerWaveformSettings.IsEquivalent(ViewerWaveformSettings, tolerance))
                return false;

            if (o.AutoPrefetchMedia != AutoPrefetchMedia)
                return false;

            // The threshold is compared exactly, with no tolerance applied, so 0.8 and 0.80001
            // count as different.
            if (o.DisplayMatchThreshold != DisplayMatchThreshold)
                return false;

            if (o.SuppressErrorsWhenPresenting != SuppressErrorsWhenPresenting)
                return false;

            if (o.ConfirmWhenClosingPresentation != ConfirmWhenClosingPresentation)
                return false;

            // Publish restrictions are compared as a whole value, so a difference in any flag, not
            // only Flag_Admitted, makes the settings differ.
            if (o.PublishRestrictions != PublishRestrictions)
                return false;

            return true;
        }

        /// <inheritdoc/>
        public sealed override void SetDefaults()
        {
            // The base defaults run first, so the values below override what the base sets. This
            // includes inherited values such as UndoLimit, VertexEditingThreshold, the
            // double-click erase options, IsPaneContentLockedOnSave and CaptureVerticalResolution.
            base.SetDefaults();

            AutoPrefetchMedia = true;
            AutoAddPresentedMediaToTargetNotebook = false;
            RecentDisplays = ReadOnlyArray<PresentationDisplayInfo>.Empty;
            DisplayMatchThreshold = Constants.DisplayMatchThresholdDefault;
            ReduceBackgroundIndicatorIntensity = false;
            UndoLimit = Constants.UndoLimitDefault;
            ConfirmWhenClosingPresentation = false;
            VertexEditingThreshold = Constants.VertexEditingThresholdDefault;
            UseDoubleClickToEraseAnnotations = true;
            IsToolRequiredToDoubleClickToErase = false;
            
            IsPaneContentLockedOnSave = true;

            SuppressErrorsWhenPresenting = false;

            // Builds a new Stroke object on each call and replaces the border's stroke with it,
            // rather than editing the existing one. It uses the default colour and thickness and
            // angled joints.
            PresentationBorderStyle.Stroke = new Stroke
            {
                Brush = new SolidColorBrush(Constants.PresentationBorderColorDefault),
                Thickness = Constants.PresentationBorderThicknessDefault,
                JointStyle = StrokeJointStyle.Angled
            };

            // ================ Presentation waveform settings

            PresentationWaveformSettings.SetDefaults();
            // These assignments come after the child's own SetDefaults, so they override it. The
            // presentation waveform gets a height of 20.
            PresentationWaveformSettings.TopPeakFill = new SolidColorBrush("#8877c0");
            PresentationWaveformSettings.BottomPeakFill = new SolidColorBrush("#8877c0");
            PresentationWaveformSettings.Overlay = new SolidColorBrush("#bb111111");
            PresentationWaveformSettings.Border = new SolidColorBrush("#FFF");
            PresentationWaveformSettings.Background = new SolidColorBrush("#ff080618");
            PresentationWaveformSettings.BorderThickness = new Thickness(left: 0, top: 1, right: 0, bottom: 0);
            PresentationWaveformSettings.Height = 20;

            // ================ Viewer waveform settings

            ViewerWaveformSettings.SetDefaults();
            // Uses the same fills, overlay, border and background as the presentation waveform;
            // only the height differs, 40 instead of 20.
            ViewerWaveformSettings.TopPeakFill = new SolidColorBrush("#8877c0");
            ViewerWaveformSettings.BottomPeakFill = new SolidColorBrush("#8877c0");
            ViewerWaveformSettings.Overlay = new SolidColorBrush("#bb111111");
            ViewerWaveformSettings.Border = new SolidColorBrush("#FFF");
            ViewerWaveformSettings.Background = new SolidColorBrush("#ff080618");
            ViewerWaveformSettings.BorderThickness = new Thickness(left: 0, top: 1, right: 0, bottom: 0);
            ViewerWaveformSettings.Height = 40;

            // ================ Transcript text settings

            TranscriptTextSettings.IncludePageLines = true;
            // The transcript text settings are assigned directly: fixed text and background
            // colours, font size 40 at normal weight, 25 lines at 1.3 spacing, page lines with a
            // 40-unit gap, the default current-line position and no emphasized lines.
            TranscriptTextSettings.TextStyle.Fill = new SolidColorBrush("#000");
            TranscriptTextSettings.TextStyle.Format.FontSize = 40;
            TranscriptTextSettings.TextStyle.Format.FontFamily = "Times New Roman";
            TranscriptTextSettings.TextStyle.Format.Weight = TextWeight.Normal;
            TranscriptTextSettings.BackgroundFill = new SolidColorBrush("#FFF");
            TranscriptTextSettings.LineSpacing = 1.3f;
            TranscriptTextSettings.LineCount = 25;
            TranscriptTextSettings.PageLineGapWidth = 40f;
            TranscriptTextSettings.CurrentLinePosition = ScrollingTextCurrentLinePosition.Default;
            TranscriptTextSettings.EmphasizedLineCount = 0;

            // ================ Status bar settings

            StatusBarSettings.SetDefaults();
            
            // ================ Toolbar settings
            
            CaptureVerticalResolution = 1080;
            // Going through the PublishRestrictions setter also clears Flag_Admitted, so
            // IsPublishRestrictedToAdmittedOnly is false after a reset.
            PublishRestrictions = PublishRestrictions.None;

            // Both toolbars are reset to their own defaults, which differ from each other: the
            // viewer toolbar starts visible and the presentation toolbar starts hidden.
            ViewerToolbarSettings.SetDefaults();
            // After this reset, the aspect list is rebuilt with two entries, 16 x 9 and 4 x 3.
            // Each entry writes Aspect when chosen and counts as selected when Aspect is
            // equivalent to its value. The transition list holds one immediate entry whose setter
            // stores a Clone(false) copy, so the settings never hold the option's own instance; a
            // null value clears Transition, and the selection test returns false while Transition
            // is null.
            PresentationToolbarSettings.SetDefaults();

            // ================ AspectOptions rectangle settings

            AspectOptions.SetItems(ReadOnlyArray.AsReadOnlyArray(
                new Option<Aspect>("16 x 9", Aspect.Ratio16x9, v => Aspect = v, (v) => Aspect.IsEquivalent(v)),
                new Option<Aspect>("4 x 3", Aspect.Ratio4x3, v => Aspect = v, (v) => Aspect.IsEquivalent(v))
                ));

            // ================ TransitionOptions style

            TransitionOptions.SetItems(
                new Option<Transition>("Immediate", new ImmediateTransition(), v => Transition = (Transition?)v?.Clone(false), (v) => Transition?.IsEquivalent(v) ?? false)
                );
        }
        #endregion

        #region ================== Public methods

        /// <inheritdoc/>
        public override PresentationSettings CloneEmpty()
        {
            // Returns a fresh instance, which already carries the defaults because the constructor
            // runs SetDefaults.
            return new PresentationSettings();
        }
        #endregion
    }
}
