/*
 * Holds the look and timing of the scrolling transcript text and reports changes to it through two
 * routes: the usual property notification and the PresentationSettingsChanged event. Every display
 * setter stores its value through the shared Notifier and, only when the value differs by Equals,
 * raises the presentation event first and then the property notification. The constructor runs
 * SetDefaults, so a new instance is already fully populated. CopyTo and IsEquivalent cover the
 * same members, including the two get-only text styles, which are copied and compared in place
 * rather than replaced.
 */
using System;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Graphics.Text;

namespace OblaRo.Settings
{
    /// <summary>
    /// Appearance and timing of the scrolling transcript text. PresentationSettingsChanged fires
    /// only when a displayed value actually changes.
    /// </summary>
    public class ScrollingTextSettings : Settings<ScrollingTextSettings>
    {
        /// <summary>
        /// Carries no details of which value changed, so a handler has to re-read whatever it
        /// needs. It fires once per changed setter, so a single CopyTo or SetDefaults call can
        /// raise it many times.
        /// </summary>
        public event EventHandler PresentationSettingsChanged;

        private TimeSpan _lineTransitionOffset;
        private TimeSpan _lineTransitionDuration;
        private bool _useSmoothScrolling;
        private bool _isVisible;
        private bool _includePageLines;
        private float _lineSpacing;
        private int _lineCount;
        private int _emphasizedLineCount;
        private bool _useHighlighterColor;
        private Thickness _padding;
        private Brush _backgroundFill;
        /// <summary>
        /// Backs EmphasizedBackgroundFill.
        /// </summary>
        private Brush _emphsizedBackgroundFill;
        private ScrollingTextCurrentLinePosition _currentLinePosition;
        private bool _showAdjacentDesignationText;
        /// <summary>
        /// Backs PageLineGapWidth.
        /// </summary>
        private float _pageLineGapSize;
        private float _scrollingTextStepSize;
        private float _speakerOutdent;

        /// <summary>
        /// Both styles are get-only and are changed by editing their members, so style edits do not
        /// pass through this class's setters and raise no PresentationSettingsChanged from here.
        /// </summary>
        public TextStyle EmphasizedTextStyle { get; } = new TextStyle();
        public TextStyle TextStyle { get; } = new TextStyle();

        /// <summary>
        /// Initializes a new instance of the <see cref="ScrollingTextSettings" /> class.
        /// </summary>
        public ScrollingTextSettings()
        {
            // Calls a virtual method from the constructor; SetDefaults is sealed, so no derived
            // override can run before its own constructor.
            SetDefaults();
        }

        /// <summary>
        /// Every value goes through its public setter, so each one that changes raises its
        /// notifications. During construction no outside code has yet been able to subscribe, so
        /// those events have no listeners then.
        /// </summary>
        public sealed override void SetDefaults()
        {
            IsVisible = true;
            LineTransitionDuration = TimeSpan.FromSeconds(0.3);
            LineTransitionOffset = TimeSpan.Zero;
            IncludePageLines = true;
            UseSmoothScrolling = true;
            // 20 is applied through the PageLineGapWidth property, which stores it in the
            // _pageLineGapSize field.
            PageLineGapWidth = 20;
            // The normal text is mid-grey at 40 points. The emphasized copy below keeps this size,
            // family and weight but turns white.
            TextStyle.Fill = new SolidColorBrush("#7F7F7F");
            TextStyle.Format.FontSize = 40f;
            TextStyle.Format.FontFamily = "Source Sans Pro";
            TextStyle.Format.Weight = TextWeight.Normal;

            // The emphasized style starts as a copy of the normal style, so the fill must be set
            // after the copy or the copy would overwrite it.
            TextStyle.CopyTo(EmphasizedTextStyle); // duplicates font family, size, and weight
            EmphasizedTextStyle.Fill = new SolidColorBrush("#FFFFFF");
            // Both backgrounds default to separate black brush objects, so replacing or editing
            // one leaves the other alone.
            BackgroundFill = new SolidColorBrush("#000000");
            EmphasizedBackgroundFill = new SolidColorBrush("#000000");
            // With these defaults, 3 lines are shown and 1 of them is emphasized, and the current
            // line sits in the middle position.
            LineSpacing = 0.9f;
            LineCount = 3;
            EmphasizedLineCount = 1;
            UseHighlighterColor = false;
            CurrentLinePosition = ScrollingTextCurrentLinePosition.Middle;
            ShowAdjacentDesignationText = false;
            // This is the one value here whose setter skips PresentationSettingsChanged, so
            // changing its default affects only the property notification.
            ScrollingTextStepSize = 50;
            SpeakerOutdent = 0;
            // Padding default is 8 with 0 on the other axis.
            Padding = new Thickness(8, 0);
        }

        /// <summary>
        /// Each assignment goes through the destination's setter, so the destination raises its own
        /// notifications only for the values that actually differ from what it already held.
        /// </summary>
        public override void CopyTo(ScrollingTextSettings destination, bool deepCopy = false)
        {
            destination.UseSmoothScrolling = UseSmoothScrolling;
            destination.IsVisible = IsVisible;
            destination.LineTransitionDuration = LineTransitionDuration;
            destination.LineTransitionOffset = LineTransitionOffset;
            destination.LineSpacing = LineSpacing;
            destination.LineCount = LineCount;
            destination.EmphasizedLineCount = EmphasizedLineCount;
            destination.UseHighlighterColor = UseHighlighterColor;
            // Padding is assigned directly and never goes through a Clone step, whatever deepCopy
            // is.
            destination.Padding = Padding;
            // A shallow copy shares the same brush objects between source and destination;
            // deepCopy clones them so later edits to one leave the other untouched. Null brushes
            // stay null either way.
            destination.BackgroundFill = deepCopy ? BackgroundFill?.Clone(true) : BackgroundFill;
            destination.EmphasizedBackgroundFill = deepCopy ? EmphasizedBackgroundFill?.Clone(true) : EmphasizedBackgroundFill;
            destination.ShowAdjacentDesignationText = ShowAdjacentDesignationText;
            destination.CurrentLinePosition = CurrentLinePosition;
            destination.IncludePageLines = IncludePageLines;
            // Reads and writes _pageLineGapSize through the PageLineGapWidth property on both
            // sides.
            destination.PageLineGapWidth = PageLineGapWidth;
            destination.SpeakerOutdent = SpeakerOutdent;
            // Text styles are always copied into the destination's own style objects, regardless
            // of deepCopy, because those properties are get-only.
            EmphasizedTextStyle.CopyTo(destination.EmphasizedTextStyle, true);
            TextStyle.CopyTo(destination.TextStyle, true);
            // The step size is copied last, after the styles, and any new member needs its own
            // line here and a matching check in IsEquivalent.
            destination.ScrollingTextStepSize = ScrollingTextStepSize;

        }

        /// <summary>
        /// Checks the members one by one and returns false at the first difference. Floats,
        /// TimeSpans, counts, padding, brushes and styles go through their IsEquivalent helpers,
        /// while enums and booleans use plain inequality.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not ScrollingTextSettings other2)
            {
                return false;
            }

            // Runs first only because it is the cheapest check; reordering these checks changes
            // nothing but which mismatch is found first.
            if (CurrentLinePosition != other2.CurrentLinePosition)
                return false;
            // Two null brushes count as equivalent; exactly one null does not; otherwise the
            // brushes are compared themselves.
            if (EmphasizedBackgroundFill == null && other2.EmphasizedBackgroundFill != null)
                return false;
            if (EmphasizedBackgroundFill != null && other2.EmphasizedBackgroundFill == null)
                return false;
            if (EmphasizedBackgroundFill != null && !EmphasizedBackgroundFill.IsEquivalent(other2.EmphasizedBackgroundFill))
                return false;
            if (UseSmoothScrolling != other2.UseSmoothScrolling)
                return false;
            if (IsVisible != other2.IsVisible)
                return false;
            // TimeSpan values go through the IsEquivalent extension rather than ==, so the result
            // depends on how that helper compares them.
            if (!LineTransitionDuration.IsEquivalent(other2.LineTransitionDuration))
                return false;
            if (!LineTransitionOffset.IsEquivalent(other2.LineTransitionOffset))
                return false;
            if (!LineSpacing.IsEquivalent(other2.LineSpacing))
                return false;
            if (!LineCount.IsEquivalent(other2.LineCount))
                return false;
            if (!EmphasizedLineCount.IsEquivalent(other2.EmphasizedLineCount))
                return false;
            if (UseHighlighterColor != other2.UseHighlighterColor)
                return false;
            if (!Padding.IsEquivalent(other2.Padding))
                return false;
            // Same null handling as the emphasized brush above. Once both null-mismatch cases have
            // been ruled out, the ?. check only has to handle the case where both brushes are
            // present.
            if (BackgroundFill != null && other2.BackgroundFill == null)
                return false;
            if (BackgroundFill == null && other2.BackgroundFill != null)
                return false;
            if (BackgroundFill?.IsEquivalent(other2.BackgroundFill) == false)
                return false;
            if (ShowAdjacentDesignationText != other2.ShowAdjacentDesignationText)
                return false;
            if (IncludePageLines != other2.IncludePageLines)
                return false;
            if (!PageLineGapWidth.IsEquivalent(other2.PageLineGapWidth))
                return false;
            // Style comparison is delegated to TextStyle.IsEquivalent, which decides which style
            // members count.
            if (!EmphasizedTextStyle.IsEquivalent(other2.EmphasizedTextStyle))
                return false;
            if (!TextStyle.IsEquivalent(other2.TextStyle))
                return false;
            if (!SpeakerOutdent.IsEquivalent(other2.SpeakerOutdent))
                return false;
            // The tolerance parameter is not used here; each comparison uses its own default.
            if (!other2.ScrollingTextStepSize.IsEquivalent(ScrollingTextStepSize))
                return false;
            return true;
        }

        /// <summary>
        /// Raised only after a real change, because each setter returns early when SetProperty
        /// reports no change.
        /// </summary>
        private void OnPresentationSettingsChanged() => Notifier.RaiseEvent(PresentationSettingsChanged, false);

        /// <summary>
        /// Each setter from here on follows one pattern: store the value, stop if nothing changed,
        /// then raise PresentationSettingsChanged and after it the property notification, in that
        /// order.
        /// </summary>
        public float SpeakerOutdent
        {
            get => _speakerOutdent;
            set
            {
                // useEqualsComparison decides sameness through Equals; the changed event and the
                // property notification are raised only when the value really changes.
                if (!Notifier.SetProperty(ref _speakerOutdent, value, out _, useEqualsComparison: true))
                    return;
                // The presentation event is raised before OnPropertyChanged, so its handlers run
                // before property-bound listeners hear of the change.
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public ScrollingTextCurrentLinePosition CurrentLinePosition
        {
            get => _currentLinePosition;
            set
            {
                if (!Notifier.SetProperty(ref _currentLinePosition, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A TimeSpan passed in is stored as given; no range is enforced, so zero or negative
        /// durations are kept.
        /// </summary>
        public TimeSpan LineTransitionDuration
        {
            get => _lineTransitionDuration;
            set
            {
                if (!Notifier.SetProperty(ref _lineTransitionDuration, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public TimeSpan LineTransitionOffset
        {
            get => _lineTransitionOffset;
            set
            {
                if (!Notifier.SetProperty(ref _lineTransitionOffset, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Hiding the text is also a presentation change and raises the event like any other
        /// display value.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (!Notifier.SetProperty(ref _isVisible, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public bool UseSmoothScrolling
        {
            get => _useSmoothScrolling;
            set
            {
                if (!Notifier.SetProperty(ref _useSmoothScrolling, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public bool IncludePageLines
        {
            get => _includePageLines;
            set
            {
                if (!Notifier.SetProperty(ref _includePageLines, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Line spacing is stored unchecked; the default is 0.9.
        /// </summary>
        public float LineSpacing
        {
            get => _lineSpacing;
            set
            {
                if (!Notifier.SetProperty(ref _lineSpacing, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// No check ties LineCount and EmphasizedLineCount together, so an emphasized count larger
        /// than the line count is stored as given.
        /// </summary>
        public int LineCount
        {
            get => _lineCount;
            set
            {
                if (!Notifier.SetProperty(ref _lineCount, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public int EmphasizedLineCount
        {
            get => _emphasizedLineCount;
            set
            {
                if (!Notifier.SetProperty(ref _emphasizedLineCount, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public bool UseHighlighterColor
        {
            get => _useHighlighterColor;
            set
            {
                if (!Notifier.SetProperty(ref _useHighlighterColor, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backed by _emphsizedBackgroundFill. Null is accepted and stored, and IsEquivalent treats
        /// two null brushes as equal.
        /// </summary>
        public Brush EmphasizedBackgroundFill
        {
            get => _emphsizedBackgroundFill;
            set
            {
                // Brush changes are detected through Equals, so assigning an equal brush raises no
                // events.
                if (!Notifier.SetProperty(ref _emphsizedBackgroundFill, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        public Brush BackgroundFill
        {
            get => _backgroundFill;
            set
            {
                if (!Notifier.SetProperty(ref _backgroundFill, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike the other display settings, this setter does not raise
        /// PresentationSettingsChanged.
        /// </summary>
        public float ScrollingTextStepSize
        {
            // Stored through the basic SetProperty overload, without the Equals option used by the
            // other setters.
            get => _scrollingTextStepSize;
            set => Notifier.SetProperty(ref _scrollingTextStepSize, value);
        }

        public bool ShowAdjacentDesignationText
        {
            get => _showAdjacentDesignationText;
            set
            {
                if (!Notifier.SetProperty(ref _showAdjacentDesignationText, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Thickness values are compared by Equals here and by IsEquivalent in IsEquivalent, so the
        /// two checks may not agree on small differences.
        /// </summary>
        public Thickness Padding
        {
            get => _padding;
            set
            {
                if (!Notifier.SetProperty(ref _padding, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets and sets _pageLineGapSize. The different spelling of the property and its field
        /// matters only when the field is searched for by name.
        /// </summary>
        public float PageLineGapWidth
        {
            get => _pageLineGapSize;
            set
            {
                if (!Notifier.SetProperty(ref _pageLineGapSize, value, out _, useEqualsComparison: true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }
    }
}
