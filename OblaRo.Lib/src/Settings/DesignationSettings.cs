/*
 * Holds the preferences for designation editing, transcript viewing and syncing, overlap removal
 * and presentation, each stored in a field and written through Notifier.SetProperty. The
 * constructor fills every value through SetDefaults and then subscribes to the nested
 * ScrollingTextSettings. As a result, PresentationSettingsChanged reports both this class's own
 * VideoPosition and VideoSize changes and scrolling-text presentation changes. CopyTo pushes this
 * instance's values into another one through that instance's own setters, so the destination runs
 * its own notification logic. IsEquivalent compares a chosen subset of values and stops at the
 * first difference.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.ViewModels.Designations;
using System;
using Color = OblaRo.Drawing.Color;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings
{
    /// <summary>
    /// Overrides SetDefaults, CopyTo and IsEquivalent from the Settings&lt;DesignationSettings&gt;
    /// base.
    /// </summary>
    public class DesignationSettings : Settings<DesignationSettings>
    {
        TimeSpan _pauseIndicatorThreshold;
        bool _showTranscriptSearch;
        TimeSpan _tuningPrerollTime;
        VideoPositionPreset _videoPosition;
        VideoSizePreset _videoSize;
        ScriptSplitMethod _splitMethod;
        string _splitNameFormat;
        TimeSpan _cueStep;
        bool _resumePlaybackAfterCueStep;
        TimeSpan _linkPadding;
        bool _isWizardAutoUpdateEnabled;
        bool _isWizardBackupExistingEnabled;
        bool _useSplitScreenForDynamicLinks;
        bool _prefetchDesignationMedia;
        TimeSpan _prefetchDelay;
        bool _autoOpenDashboardWhenPresenting;
        bool _blankScreenWhenPresentedDesignationCompletes;
        bool _isLinkDefaultSplitScreen;
        bool _removeOverlapsBackupBeforeSaving;
        int _overlapHighlighterId;
        /// <summary>
        /// Starts as the empty array rather than null, so the property can be read before
        /// SetDefaults replaces it with the default priority list.
        /// </summary>
        IReadOnlyArray<int> _removeOverlapsHighlighterPriority = ReadOnlyArray<int>.Empty;
        /// <summary>
        /// Holds one entry per default highlighter id, in ascending order. Ids 1 to 8 come from the
        /// list built in SetDefaults and 9 from DefaultOverlapHighlighter, so id 1 comes first in
        /// the priority order.
        /// </summary>
        static readonly IReadOnlyArray<int> DefaultRemoveOverlapsHighlighterPriority = ReadOnlyArray.AsReadOnlyArray(1, 2, 3, 4, 5, 6, 7, 8, 9);
        RemoveDesignationOverlapsMethod _removeOverlapsMethod;
        bool _isTranscriptViewerTimecodeColumnVisible;
        bool _isTranscriptViewerPageLineColumnVisible;
        bool _beginPlaybackWhenPresenting;
        int _maxSyncBackupCount;
        bool _enableDocumentLinks;
        TimeSpan _transcriptSyncherAutoSaveInterval;
        bool _allowOnTheFlyLinksWithShowMedia;

        /// <summary>
        /// SetDefaults runs before the event hook-up. The nested objects already exist at that
        /// point, because property initializers run before the constructor body.
        /// </summary>
        public DesignationSettings()
        {
            // SetDefaults is sealed in this class, so this call always runs the version below,
            // even when a derived class is being constructed.
            SetDefaults();

            // Removing a handler that was never attached is a no-op in C#, so the -= and += pair
            // leaves exactly one subscription.
            ScrollingTextSettings.PresentationSettingsChanged -= HandleScrollingTextPresentationSettingsChanged; // ensure unhooked
            ScrollingTextSettings.PresentationSettingsChanged += HandleScrollingTextPresentationSettingsChanged;
        }

        /// <summary>
        /// Raised when VideoPosition or VideoSize changes and whenever ScrollingTextSettings raises
        /// its own PresentationSettingsChanged.
        /// </summary>
        public event EventHandler? PresentationSettingsChanged;

        /// <summary>
        /// These nested objects are get-only and created once per instance. SetDefaults and CopyTo
        /// change their contents in place, so a reference obtained from the getter still points at
        /// the live object after either call.
        /// </summary>
        public WaveformSettings DesignationEditorWaveformSettings { get; } = new();
        public WaveformSettings TranscriptSyncherWaveformSettings { get; } = new();
        public ObservableList<HighlighterSettings> DefaultHighlighters { get; } = new();
        public ObservableList<float> TranscriptTextSizes { get; } = new();
        public TextStyle TranscriptTextStyle { get; } = new();
        public Options<string> DesignationScriptSplitNameFormats { get; } = new();
        public TextStyle TranscriptUnsynchedTextStyle { get; } = new();
        public ScrollingTextSettings ScrollingTextSettings { get; } = new();
        public TranscriptToolbarSettings TranscriptToolbarSettings { get; } = new();
        public TimeSpan LinkPadding
        {
            get => _linkPadding;
            set => Notifier.SetProperty(ref _linkPadding, value);
        }

        public TimeSpan PauseIndicatorThreshold
        {
            get => _pauseIndicatorThreshold;
            set => Notifier.SetProperty(ref _pauseIndicatorThreshold, value);
        }

        public bool ShowTranscriptSearch
        {
            get => _showTranscriptSearch;
            set => Notifier.SetProperty(ref _showTranscriptSearch, value);
        }

        /// <summary>
        /// Determines if the timecode column will be visible in the transcript viewer.
        /// </summary>
        public bool IsTranscriptViewerTimecodeColumnVisible
        {
            get => _isTranscriptViewerTimecodeColumnVisible;
            set => Notifier.SetProperty(ref _isTranscriptViewerTimecodeColumnVisible, value);
        }

        /// <summary>
        /// Determines if the page:line column will be visible in the transcript viewer.
        /// </summary>
        public bool IsTranscriptViewerPageLineColumnVisible
        {
            get => _isTranscriptViewerPageLineColumnVisible;
            set => Notifier.SetProperty(ref _isTranscriptViewerPageLineColumnVisible, value);
        }

        /// <summary>
        /// Determines if Link Pop-Out Windows will be docked to the designation view as split screen panels.
        /// </summary>
        public bool IsLinkDefaultSplitScreen
        {
            get => _isLinkDefaultSplitScreen;
            set => Notifier.SetProperty(ref _isLinkDefaultSplitScreen, value);
        }

        /// <summary>
        /// Determines how much time is prepended to audio/video files before starting playback.
        /// </summary>
        public TimeSpan TuningPrerollTime
        {
            get => _tuningPrerollTime;
            set
            {
                // The setter continues only when SetProperty returns true. It then announces
                // TuningPrerollSeconds as changed as well, since that value is computed from this
                // field, and finally raises its own notification through the parameterless
                // OnPropertyChanged().
                if (!Notifier.SetProperty(ref _tuningPrerollTime, value, out _, true))
                    return;
                OnPropertyChanged(nameof(TuningPrerollSeconds));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Determines how much time is prepended to audio/video files (in seconds) before starting playback.
        /// </summary>
        public double TuningPrerollSeconds
        {
            // A seconds view of TuningPrerollTime with no field of its own. Setting 2 stores
            // TimeSpan.FromSeconds(2), which reads back as 2.0. Writes go through the
            // TuningPrerollTime setter, so both notifications fire from there.
            get => TuningPrerollTime.TotalSeconds;
            set => TuningPrerollTime = TimeSpan.FromSeconds(value);
        }

        /// <summary>
        /// The position of the media on the designation presenter
        /// </summary>
        public VideoPositionPreset VideoPosition
        {
            get => _videoPosition;
            set
            {
                // When SetProperty returns true, the setter raises PresentationSettingsChanged
                // first and then the property notification; when it returns false, neither is
                // raised.
                if (!Notifier.SetProperty(ref _videoPosition, value, out _, true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The size of the media on the designation presenter
        /// </summary>
        public VideoSizePreset VideoSize
        {
            get => _videoSize;
            set
            {
                // Follows the same pattern as VideoPosition. ToNormalizedOffset derives the media
                // offset from both the size and the position, so a size change is also reported as
                // a presentation change.
                if (!Notifier.SetProperty(ref _videoSize, value, out _, true))
                    return;
                OnPresentationSettingsChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Determines if Pop-Out Link Windows should be docked to the designation view as side-by-side split screen panels.
        /// </summary>
        public bool UseSplitScreenForDynamicLinks
        {
            get => _useSplitScreenForDynamicLinks;
            set => Notifier.SetProperty(ref _useSplitScreenForDynamicLinks, value);
        }

        public bool IsWizardAutoUpdateEnabled
        {
            get => _isWizardAutoUpdateEnabled;
            set => Notifier.SetProperty(ref _isWizardAutoUpdateEnabled, value);
        }

        public bool IsWizardBackupExistingEnabled
        {
            get => _isWizardBackupExistingEnabled;
            set => Notifier.SetProperty(ref _isWizardBackupExistingEnabled, value);
        }

        /// <summary>
        /// Determines if designation media (audio/video) shall be pre-fetched before playback is initiated.
        /// </summary>
        public bool PrefetchDesignationMedia
        {
            get => _prefetchDesignationMedia;
            set => Notifier.SetProperty(ref _prefetchDesignationMedia, value);
        }

        /// <summary>
        /// Determines the time delay before prefetching designation media (if applicable).
        /// </summary>
        public TimeSpan PrefetchDelay
        {
            get => _prefetchDelay;
            set => Notifier.SetProperty(ref _prefetchDelay, value);
        }

        public TimeSpan CueStep
        {
            get => _cueStep;
            set => Notifier.SetProperty(ref _cueStep, value);
        }

        /// <summary>
        /// Determines if playback will resume after pressing CueStep
        /// </summary>
        public bool ResumePlaybackAfterCueStep
        {
            get => _resumePlaybackAfterCueStep;
            set => Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value);
        }

        public ScriptSplitMethod DesignationScriptSplitMethod
        {
            get => _splitMethod;
            set => Notifier.SetProperty(ref _splitMethod, value);
        }
        public string DesignationScriptSplitNameFormat
        {
            // SetDefaults gives this the value of the first entry in
            // DesignationScriptSplitNameFormats.
            get => _splitNameFormat;
            set => Notifier.SetProperty(ref _splitNameFormat, value);
        }

        /// <summary>
        /// Determines if the designation dashboard will open when presenting a designation.
        /// </summary>
        public bool AutoOpenDashboardWhenPresenting
        {
            get => _autoOpenDashboardWhenPresenting;
            set => Notifier.SetProperty(ref _autoOpenDashboardWhenPresenting, value);
        }

        /// <summary>
        /// Determines if the designation video will blank when a presented designation completes.
        /// </summary>
        public bool BlankScreenWhenPresentedDesignationCompletes
        {
            get => _blankScreenWhenPresentedDesignationCompletes;
            set => Notifier.SetProperty(ref _blankScreenWhenPresentedDesignationCompletes, value);
        }

        /// <summary>
        /// Determines the highlighter that shall be used when removing zero-length overlap designations. Useful if removal
        /// method is to remove a single overlap designation rather than one associated with an existing highlighter.
        /// </summary>
        public int OverlapHighlighterId
        {
            // Defaults to 9, the Id of DefaultOverlapHighlighter.
            get => _overlapHighlighterId;
            set => Notifier.SetProperty(ref _overlapHighlighterId, value);
        }
        /// <summary>
        /// Determines the highlighter priority when removing overlaps using RemoveDesignationOverlapsMethod.ByHighLighterPriority.
        /// Order affects which designations are retained first. Eg, a designation with a higher priority, with existing overlaps,
        /// is highest priority, and designations overlapping with a higher priority designation are removed.
        /// </summary>
        public IReadOnlyArray<int> RemoveOverlapsHighlighterPriority
        {
            get => _removeOverlapsHighlighterPriority;
            // The array reference is stored as given. SetDefaults and CopyTo both assign whole
            // arrays rather than editing an existing one.
            set => Notifier.SetProperty(ref _removeOverlapsHighlighterPriority, value);
        }

        /// <summary>
        /// Determines if overlaps in designations will be backed up before removing overlaps and saving the designation.
        /// </summary>
        public bool RemoveOverlapsBackupBeforeSaving
        {
            get => _removeOverlapsBackupBeforeSaving;
            set => Notifier.SetProperty(ref _removeOverlapsBackupBeforeSaving, value);
        }
        /// <summary>
        /// Determines the method for removing overlaps within designations.
        /// </summary>
        public RemoveDesignationOverlapsMethod RemoveOverlapsMethod
        {
            get => _removeOverlapsMethod;
            set => Notifier.SetProperty(ref _removeOverlapsMethod, value);
        }
        /// <summary>
        /// Determines if the dashboard will begin playback of audio/video when a designation is presented.
        /// </summary>
        public bool BeginPlaybackWhenPresenting
        {
            get => _beginPlaybackWhenPresenting;
            set => Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value);
        }

        /// <summary>
        /// Determines if designation text documents (script/exhibits) shall be made accessible on the designation presenter.
        /// </summary>
        public bool EnableDocumentLinks
        {
            get => _enableDocumentLinks;
            set => Notifier.SetProperty(ref _enableDocumentLinks, value);
        }



        /// <summary>
        /// Determines the maximum count of synchronization backup files that will be created by the TranscriptSyncher before overwriting
        /// a previously created file. Useful to prevent your hard drive from filling up with backup versions that were created.
        /// </summary>
        public int MaxSyncBackupCount
        {
            get => _maxSyncBackupCount;
            set => Notifier.SetProperty(ref _maxSyncBackupCount, value);
        }

        /// <summary>
        /// Determines the time interval between auto-save operations within the Transcript Syncher tool
        /// </summary>
        public TimeSpan TranscriptSyncherAutoSaveInterval
        {
            get => _transcriptSyncherAutoSaveInterval;
            set => Notifier.SetProperty(ref _transcriptSyncherAutoSaveInterval, value);
        }

        /// <summary>
        /// If show media is allowed on the dashboard, determines if on-the-fly links can be performed while show media audio/video is playing.
        /// </summary>
        public bool AllowOnTheFlyLinksWithShowMedia
        {
            get => _allowOnTheFlyLinksWithShowMedia;
            set => Notifier.SetProperty(ref _allowOnTheFlyLinksWithShowMedia, value);
        }

        /// <summary>
        /// Expression-bodied, so each read builds a new HighlighterSettings. SetDefaults reads it
        /// twice, once for its Id and once to add it to DefaultHighlighters, and the two reads give
        /// separate objects with equal values.
        /// </summary>
        public static HighlighterSettings DefaultOverlapHighlighter =>
            new HighlighterSettings() { Id = 9, Color = new Color("#393"), Group = HighlighterGroup.Overlap, Description = "Overlaps" };

        /// <summary>
        /// Assigns values through the public setters, so resetting a live instance raises the usual
        /// notifications, including PresentationSettingsChanged when VideoPosition or VideoSize
        /// changes. ShowTranscriptSearch, UseSplitScreenForDynamicLinks and
        /// BlankScreenWhenPresentedDesignationCompletes are not assigned here, so they keep their
        /// current values, which is false on a new instance.
        /// </summary>
        public override sealed void SetDefaults()
        {
            AutoOpenDashboardWhenPresenting = true;
            MaxSyncBackupCount = 3;
            TranscriptSyncherAutoSaveInterval = Constants.TranscriptSyncherAutoSaveIntervalDefault;
            PauseIndicatorThreshold = Constants.PauseIndicatorThresholdDefault;
            // Goes through the seconds property, so the stored TuningPrerollTime becomes 2
            // seconds.
            TuningPrerollSeconds = 2;
            LinkPadding = TimeSpan.FromMilliseconds(100);
            IsLinkDefaultSplitScreen = false;
            // Takes the Id (9) from a fresh DefaultOverlapHighlighter, so this default agrees with
            // the overlap entry added to DefaultHighlighters below.
            OverlapHighlighterId = DefaultOverlapHighlighter.Id;
            RemoveOverlapsHighlighterPriority = DefaultRemoveOverlapsHighlighterPriority;
            RemoveOverlapsBackupBeforeSaving = false;
            RemoveOverlapsMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
            BeginPlaybackWhenPresenting = true;
            AllowOnTheFlyLinksWithShowMedia = true;
            IsTranscriptViewerPageLineColumnVisible = true;
            IsTranscriptViewerTimecodeColumnVisible = false;

            // Nested objects that have a SetDefaults reset themselves. TranscriptTextStyle and
            // TranscriptUnsynchedTextStyle only get the specific fields assigned below.
            TranscriptToolbarSettings.SetDefaults();

            CueStep = TimeSpan.FromSeconds(10);
            ResumePlaybackAfterCueStep = true;
            IsWizardAutoUpdateEnabled = true;
            IsWizardBackupExistingEnabled = true;
            VideoPosition = VideoPositionPreset.TopLeft;
            VideoSize = VideoSizePreset.EighthScreen;
            PrefetchDesignationMedia = true;
            PrefetchDelay = TimeSpan.FromSeconds(1);
            // 12 is also one of the entries in the TranscriptTextSizes list set next.
            TranscriptTextStyle.Format.FontSize = 12;

            // The f suffix on the first value makes the element type float, so the whole-number
            // sizes that follow are taken as floats.
            TranscriptTextSizes.SetItems(ReadOnlyArray.AsReadOnlyArray(8f, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 28, 36));

            TranscriptUnsynchedTextStyle.Fill = new SolidColorBrush("#000000");
            TranscriptUnsynchedTextStyle.Format.IsItalic = true;
            TranscriptUnsynchedTextStyle.Opacity = 0.5f;

            // The reset runs first so that the values assigned after it are the ones kept. Any
            // property not listed here keeps whatever WaveformSettings.SetDefaults gave it.
            DesignationEditorWaveformSettings.SetDefaults();
            DesignationEditorWaveformSettings.Height = 45;
            DesignationEditorWaveformSettings.Background = new SolidColorBrush("#013");
            DesignationEditorWaveformSettings.PeakGap = 3;
            DesignationEditorWaveformSettings.PeakWidth = 3;
            DesignationEditorWaveformSettings.Overlay = new SolidColorBrush("#bb111111");
            DesignationEditorWaveformSettings.Border = new SolidColorBrush("#FFF");
            DesignationEditorWaveformSettings.BorderThickness = new Thickness(1f, 0f);
            DesignationEditorWaveformSettings.TopPeakFill = new SolidColorBrush("#FFF");
            DesignationEditorWaveformSettings.BottomPeakFill = new SolidColorBrush("#FFF");

            // Uses the same pattern with its own height, background and peak sizes. The overlay,
            // border, border thickness and peak fills match the designation editor's.
            TranscriptSyncherWaveformSettings.SetDefaults();
            TranscriptSyncherWaveformSettings.Height = 40;
            TranscriptSyncherWaveformSettings.Background = new SolidColorBrush("#FF191133");
            TranscriptSyncherWaveformSettings.PeakGap = 2;
            TranscriptSyncherWaveformSettings.PeakWidth = 2;
            TranscriptSyncherWaveformSettings.Overlay = new SolidColorBrush("#bb111111");
            TranscriptSyncherWaveformSettings.Border = new SolidColorBrush("#FFF");
            TranscriptSyncherWaveformSettings.BorderThickness = new Thickness(1f, 0f);
            TranscriptSyncherWaveformSettings.TopPeakFill = new SolidColorBrush("#FFF");
            TranscriptSyncherWaveformSettings.BottomPeakFill = new SolidColorBrush("#FFF");

            ScrollingTextSettings.SetDefaults();

            // Builds nine highlighters with ids 1 to 9. Odd ids 1 to 7 go to the Defendant group,
            // even ids 2 to 8 go to Plaintiff, and id 9 is the Overlap entry. These are exactly
            // the ids listed in DefaultRemoveOverlapsHighlighterPriority.
            DefaultHighlighters.SetItems(ReadOnlyArray.Create(
                new HighlighterSettings() { Id = 1, Color = Colors.Blue, Group = HighlighterGroup.Defendant, Description = Properties.Resources.Highlighter_OurDesignations },
                new HighlighterSettings() { Id = 2, Color = Colors.Red, Group = HighlighterGroup.Plaintiff, Description = Properties.Resources.Highlighter_TheirDesignations },
                new HighlighterSettings() { Id = 3, Color = Colors.DarkGreen, Group = HighlighterGroup.Defendant, Description = Properties.Resources.Highlighter_OurCounters },
                new HighlighterSettings() { Id = 4, Color = Colors.Orange, Group = HighlighterGroup.Plaintiff, Description = Properties.Resources.Highlighter_TheirCounters },
                new HighlighterSettings() { Id = 5, Color =  Colors.LightGreen, Group = HighlighterGroup.Defendant, Description = Properties.Resources.Highlighter_OurCounterCounters },
                new HighlighterSettings() { Id = 6, Color =  Colors.LightMagenta, Group = HighlighterGroup.Plaintiff, Description = Properties.Resources.Highlighter_TheirCounterCounters },
                new HighlighterSettings() { Id = 7, Color =  Colors.DarkMagenta, Group = HighlighterGroup.Defendant, Description = Properties.Resources.Highlighter_OurConditionals },
                new HighlighterSettings() { Id = 8, Color =  Colors.Yellow, Group = HighlighterGroup.Plaintiff, Description = Properties.Resources.Highlighter_TheirConditionals },
                DefaultOverlapHighlighter
            ));

            EnableDocumentLinks = true;
            DesignationScriptSplitMethod = ScriptSplitMethod.SplitAll;
            // Three name formats made of bracketed tokens; the first one becomes the selected
            // format below.
            var options = ReadOnlyArray.AsReadOnlyArray(
                Option.Create("[LN], [FI] [BPG]:[BLN] - [EPG]:[ELN]"),
                Option.Create("[LN][FI]-[BPG]:[BLN]"),
                Option.Create("[FI][LI] [BPG]:[BLN]-[EPG]:[ELN]"));
            DesignationScriptSplitNameFormats.SetItems(options);
            // The ! only silences the nullable warning on Value. It performs no runtime check.
            DesignationScriptSplitNameFormat = options[0].Value!;
        }

        /// <summary>
        /// Not every property is copied. The transcript size list is left as it is in the
        /// destination, and the split name options are copied unselected.
        /// </summary>
        public override void CopyTo(DesignationSettings destination, bool deepCopy = false)
        {
            // Scalar values are copied first, each through the destination's setter. When a setter
            // reports a change, the destination also raises TuningPrerollSeconds and
            // PresentationSettingsChanged notifications as its setters define.
            destination.AutoOpenDashboardWhenPresenting = AutoOpenDashboardWhenPresenting;
            destination.PauseIndicatorThreshold = PauseIndicatorThreshold;
            destination.IsLinkDefaultSplitScreen = IsLinkDefaultSplitScreen;
            destination.UseSplitScreenForDynamicLinks = UseSplitScreenForDynamicLinks;
            destination.ShowTranscriptSearch = ShowTranscriptSearch;
            destination.TuningPrerollTime = TuningPrerollTime;
            destination.VideoPosition = VideoPosition;
            destination.VideoSize = VideoSize;
            destination.IsTranscriptViewerTimecodeColumnVisible = IsTranscriptViewerTimecodeColumnVisible;
            destination.IsTranscriptViewerPageLineColumnVisible = IsTranscriptViewerPageLineColumnVisible;
            destination.IsWizardAutoUpdateEnabled = IsWizardAutoUpdateEnabled;
            destination.IsWizardBackupExistingEnabled = IsWizardBackupExistingEnabled;
            destination.LinkPadding = LinkPadding;
            destination.CueStep = CueStep;
            destination.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;
            destination.DesignationScriptSplitMethod = DesignationScriptSplitMethod;
            // Copied as a plain string, independently of the option list that is replaced further
            // down.
            destination.DesignationScriptSplitNameFormat = DesignationScriptSplitNameFormat;
            destination.BlankScreenWhenPresentedDesignationCompletes = BlankScreenWhenPresentedDesignationCompletes;
            destination.PrefetchDelay = PrefetchDelay;
            destination.PrefetchDesignationMedia = PrefetchDesignationMedia;
            destination.OverlapHighlighterId = OverlapHighlighterId;
            destination.RemoveOverlapsHighlighterPriority = RemoveOverlapsHighlighterPriority;
            destination.RemoveOverlapsBackupBeforeSaving = RemoveOverlapsBackupBeforeSaving;
            destination.RemoveOverlapsMethod = RemoveOverlapsMethod;
            destination.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
            destination.MaxSyncBackupCount = MaxSyncBackupCount;
            destination.TranscriptSyncherAutoSaveInterval = TranscriptSyncherAutoSaveInterval;

            // Nested objects are copied into the destination's existing instances with deepCopy
            // passed on, so the destination keeps its own objects.
            ScrollingTextSettings.CopyTo(destination.ScrollingTextSettings, deepCopy);
            TranscriptTextStyle.CopyTo(destination.TranscriptTextStyle, deepCopy);
            TranscriptUnsynchedTextStyle.CopyTo(destination.TranscriptUnsynchedTextStyle, deepCopy);
            DesignationEditorWaveformSettings.CopyTo(destination.DesignationEditorWaveformSettings, deepCopy);
            TranscriptSyncherWaveformSettings.CopyTo(destination.TranscriptSyncherWaveformSettings, deepCopy);

            // The destination gets new split name options with this instance's names and values,
            // passing false for each one.
            var options = DesignationScriptSplitNameFormats.GetOptions().SelectToReadOnly(o => Option.Create(o.Name, o.Value, false));

            destination.DesignationScriptSplitNameFormats.SetItems(options);

            // With deepCopy, each highlighter goes through SelectClonesToReadOnly. Otherwise, the
            // source list's ReadOnly view is handed to SetItems as it is.
            var highlighters = deepCopy ? DefaultHighlighters.SelectClonesToReadOnly(true) : DefaultHighlighters.ReadOnly;

            destination.DefaultHighlighters.SetItems(highlighters);

            // Unlike the other nested objects, the toolbar settings are always copied with
            // deepCopy set to false, whatever the caller passed.
            TranscriptToolbarSettings.CopyTo(destination.TranscriptToolbarSettings, false);

            destination.EnableDocumentLinks = EnableDocumentLinks;
            destination.AllowOnTheFlyLinksWithShowMedia = AllowOnTheFlyLinksWithShowMedia;
        }

        /// <summary>
        /// Returns false at the first mismatch and true only if every check passes. The following
        /// are not compared, so instances that differ only in them count as equivalent:
        /// ShowTranscriptSearch, TuningPrerollTime, the transcript viewer column flags, the wizard
        /// flags, the split method, format and options, AutoOpenDashboardWhenPresenting,
        /// BeginPlaybackWhenPresenting, the overlap-removal values, DefaultHighlighters,
        /// TranscriptTextSizes and both waveform settings. The tolerance argument is not used in
        /// the body.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not DesignationSettings o)
                return false;

            // PauseIndicatorThreshold, CueStep, LinkPadding and PrefetchDelay are compared through
            // the IsEquivalent extension, while TranscriptSyncherAutoSaveInterval below must match
            // exactly.
            if (!o.PauseIndicatorThreshold.IsEquivalent(PauseIndicatorThreshold))
                return false;

            if (o.TranscriptSyncherAutoSaveInterval != TranscriptSyncherAutoSaveInterval)
                return false;

            if (o.BlankScreenWhenPresentedDesignationCompletes != BlankScreenWhenPresentedDesignationCompletes)
                return false;

            if (o.AllowOnTheFlyLinksWithShowMedia != AllowOnTheFlyLinksWithShowMedia)
                return false;

            if (o.MaxSyncBackupCount != MaxSyncBackupCount)
                return false;

            if (o.ResumePlaybackAfterCueStep != ResumePlaybackAfterCueStep)
                return false;

            if (!o.CueStep.IsEquivalent(CueStep))
                return false;

            if (o.IsLinkDefaultSplitScreen != IsLinkDefaultSplitScreen)
                return false;

            if (o.VideoPosition != VideoPosition)
                return false;

            if (o.VideoSize != VideoSize)
                return false;

            if (!o.LinkPadding.IsEquivalent(LinkPadding))
                return false;

            // The (object) cast selects the object-parameter overload of IsEquivalent on the
            // nested object.
            if (!o.ScrollingTextSettings.IsEquivalent((object)ScrollingTextSettings))
                return false;

            if (!o.TranscriptTextStyle.IsEquivalent((object)TranscriptTextStyle))
                return false;

            if (o.UseSplitScreenForDynamicLinks != UseSplitScreenForDynamicLinks)
                return false;

            if (o.PrefetchDesignationMedia != PrefetchDesignationMedia)
                return false;

            if (!o.PrefetchDelay.IsEquivalent(PrefetchDelay))
                return false;

            if (!o.TranscriptToolbarSettings.IsEquivalent((object)TranscriptToolbarSettings))
                return false;

            if (!o.TranscriptUnsynchedTextStyle.IsEquivalent((object)TranscriptUnsynchedTextStyle))
                return false;

            if (o.EnableDocumentLinks != EnableDocumentLinks)
                return false;

            return true;
        }

        /// <summary>
        /// The single place where PresentationSettingsChanged is raised. It is used by the
        /// VideoPosition and VideoSize setters and by the scrolling-text forwarder below.
        /// </summary>
        void OnPresentationSettingsChanged()
        {
            Notifier.RaiseEvent(PresentationSettingsChanged, false);
        }

        /// <summary>
        /// Forwards the nested ScrollingTextSettings event, so listeners on this class need not
        /// subscribe to the nested object. The original sender and arguments are not passed on.
        /// </summary>
        void HandleScrollingTextPresentationSettingsChanged(object? sender, EventArgs e)
        {
            OnPresentationSettingsChanged();
        }
    }
}
