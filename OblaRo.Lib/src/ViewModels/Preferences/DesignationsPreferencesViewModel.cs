/*
 * Edits the designation and transcript display preferences for one preferences pane, holding
 * copies of the shared application settings in bindable properties. Reload copies
 * DesignationSettings and the presentation TranscriptTextSettings into the properties and fills
 * the option lists. Each property setter limits its value and raises change notification through
 * Notifier. SaveChanges writes the properties back into the live settings objects through
 * SaveChangesInternal, and IsDirty runs that same writer against clones and compares the results
 * with the originals. The Reset and Handle…DefaultClick methods read values from GetDefaults and
 * pass them through the same setters, so defaults are limited like user input and nothing reaches
 * the settings until a save.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Graphics.Text;

namespace OblaRo.ViewModels.Preferences
{
	/// <summary>
	/// Registered with a single-instance scope, so one view model and its property values are
	/// shared by every consumer of IDesignationsPreferencesViewModel; Reload is what brings them
	/// back in line with the stored settings.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationsPreferencesViewModel))]
	public sealed class DesignationsPreferencesViewModel : PreferencesPaneViewModelBase, IDesignationsPreferencesViewModel
	{
		/// <summary>
		/// Sets the title shown for this pane; the context goes to the base class, which exposes it
		/// as ViewModelContext for Reload, SaveChanges and IsDirty.
		/// </summary>
		public DesignationsPreferencesViewModel(IPreferencesViewModelContext viewModelContext) : base(viewModelContext)
		{
			DisplayName = "Designations & Transcripts";
		}

		/// <summary>
		/// Restores only the two normal-text colors of the designation scrolling text from
		/// GetDefaults; every other property keeps its edited value, and nothing is written to the
		/// settings until SaveChanges.
		/// </summary>
		public async Task ResetScrollingTextNormalColors()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations.ScrollingTextSettings;
			ScrollingTextNormalColor = defaultSettings.TextStyle.Fill.PredominantColor.Value;
			ScrollingTextNormalBackgroundColor = defaultSettings.BackgroundFill.PredominantColor.Value;
		}

		/// <summary>
		/// Same pattern as ResetScrollingTextNormalColors, but restores the emphasized text color
		/// and the emphasized background color.
		/// </summary>
		public async Task ResetScrollingTextEmphasizedColors()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations.ScrollingTextSettings;
			ScrollingTextEmphasizedColor = defaultSettings.EmphasizedTextStyle.Fill.PredominantColor.Value;
			ScrollingTextEmphasizedBackgroundColor = defaultSettings.EmphasizedBackgroundFill.PredominantColor.Value;
		}

		/// <summary>
		/// Takes the transcript colors from the Presentation branch of the defaults rather than
		/// from the Designations branch that the scrolling-text resets use.
		/// </summary>
		public async Task ResetTranscriptTextNormalColors()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Presentation.TranscriptTextSettings;
			TranscriptTextColor = defaultSettings.TextStyle.Fill.PredominantColor.Value;
			TranscriptTextBackgroundColor = defaultSettings.BackgroundFill.PredominantColor.Value;
		}

		/// <summary>
		/// Unlike the other resets, this runs synchronously. It takes its value from a newly built
		/// PresentationSettings after SetDefaults, not from GetDefaults.
		/// HandleTranscriptTextPublishedAsTextOnlyDefaultClick calls it for its line spacing.
		/// </summary>
		public void ResetTranscriptTextLineSpacing()
		{
			var appSettings = new PresentationSettings();
			appSettings.SetDefaults();
			TranscriptTextLineSpacing = appSettings.TranscriptTextSettings.LineSpacing;
		}

		/// <summary>
		/// Resets only the scrolling line spacing; the setter still applies Constrain(0, 792) to
		/// the default, as it would to a typed value.
		/// </summary>
		public async Task ResetScrollingTextLineSpacing()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations.ScrollingTextSettings;
			ScrollingTextLineSpacing = defaultSettings.LineSpacing;
		}

		/// <summary>
		/// Going through the ScrollingTextLineCount setter means a default smaller than the current
		/// emphasized count also lowers the emphasized count; for example, a default of 3 with
		/// emphasized at 5 leaves both at 3.
		/// </summary>
		public async Task ResetScrollingTextLineCount()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations.ScrollingTextSettings;
			ScrollingTextLineCount = defaultSettings.LineCount;
		}

		/// <summary>
		/// Conversely, a default emphasized count above the current line count raises the line
		/// count to match; for example, default 4 with line count 2 leaves both at 4.
		/// </summary>
		public async Task ResetScrollingTextEmphasizedLineCount()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations.ScrollingTextSettings;
			ScrollingTextEmphasizedLineCount = defaultSettings.EmphasizedLineCount;
		}

		/// <summary>
		/// The setter keeps opacity within 0 to 1; HandleTranscriptViewerPaneDefaultClick restores
		/// this same single value.
		/// </summary>
		public async Task ResetUnsynchedTextOpacity()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			UnsynchedTextOpacity = defaultSettings.TranscriptUnsynchedTextStyle.Opacity;
		}

		/// <summary>
		/// The setting is a TimeSpan but the property holds seconds, so TotalSeconds converts it
		/// (2.5 s becomes 2.5). SaveChangesInternal converts it back with TimeSpan.FromSeconds.
		/// </summary>
		public async Task HandlePauseIndicatorDefaultClick()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			PauseIndicatorThreshold = defaultSettings.PauseIndicatorThreshold.TotalSeconds;
		}

		/// <summary>
		/// Resets the four video playback options as a group. The property
		/// ClearScreenWhenPlaybackCompletes is filled from the setting
		/// BlankScreenWhenPresentedDesignationCompletes.
		/// </summary>
		public async Task HandleDesignationVideoPlaybackDefaultClick()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			CueStep = defaultSettings.CueStep.TotalSeconds;
			ResumePlaybackAfterCueStep = defaultSettings.ResumePlaybackAfterCueStep;
			ClearScreenWhenPlaybackCompletes = defaultSettings.BlankScreenWhenPresentedDesignationCompletes;
			BeginPlaybackWhenPresenting = defaultSettings.BeginPlaybackWhenPresenting;
		}

		/// <summary>
		/// Resets the document link options; the video size and position presets are matched by
		/// value against the items Reload placed in the option lists.
		/// </summary>
		public async Task HandleDocumentLinksDefaultClick()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			UseSplitScreenForDynamicLinks = defaultSettings.UseSplitScreenForDynamicLinks;
			// The null-conditional p?.Value tolerates null entries. When no preset matches the
			// default value, the first preset in the list is selected instead, so a selection is
			// still made.
			SelectedVideoSizePreset = VideoSizePresets.FirstOrDefault(p => p?.Value == defaultSettings.VideoSize) ?? VideoSizePresets[0];
			SelectedVideoPositionPreset = VideoPositionPresets.FirstOrDefault(p => p?.Value == defaultSettings.VideoPosition) ?? VideoPositionPresets[0];
			LinkPadding = defaultSettings.LinkPadding.TotalSeconds;
			EnableDocumentLinks = defaultSettings.EnableDocumentLinks;
		}

		/// <summary>
		/// Restores every option of the designation scrolling text in one pass, from the
		/// ScrollingTextSettings branch of the defaults.
		/// </summary>
		public async Task HandleDesignationTextWithVideoDefaultClick()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			var textSettings = defaultSettings.ScrollingTextSettings;
			IsDesignationTextEnabled = textSettings.IsVisible;
			// The font family is matched by exact name against ScrollingTextFontFamilies. A
			// default name not in that list selects the first entry, and an empty list leaves the
			// selection null.
			SelectedScrollingTextFontFamily = ScrollingTextFontFamilies.FirstOrDefault(f => f?.Value == textSettings.TextStyle.Format.FontFamily) ?? ScrollingTextFontFamilies.FirstOrDefault();
			// Weights above 400 count as bold: 700 gives true, 400 gives false.
			// SaveChangesInternal writes back only TextWeight.Bold or TextWeight.Normal, so an
			// in-between weight such as 500 is saved as Bold.
			IsScrollingTextBold = (int)textSettings.TextStyle.Format.Weight > 400;
			ScrollingTextFontSize = textSettings.TextStyle.Format.FontSize;
			UseHighlighterColorForScrollingText = textSettings.UseHighlighterColor;
			ScrollingTextLineSpacing = textSettings.LineSpacing;
			// Because each count setter pulls the other along, the final pair equals the defaults
			// whenever the default emphasized count does not exceed the default line count. With
			// default line count 5 and emphasized 7, the emphasized setter raises the line count,
			// ending at 7 and 7.
			ScrollingTextLineCount = textSettings.LineCount;
			ScrollingTextEmphasizedLineCount = textSettings.EmphasizedLineCount;
			ScrollingTextShowPageLines = textSettings.IncludePageLines;
			PageLineGapWidth = textSettings.PageLineGapWidth;
			ScrollingTextMergeAdjacent = textSettings.ShowAdjacentDesignationText;
			IsSmoothScrollingEnabled = textSettings.UseSmoothScrolling;
			// Both smooth scrolling timings are TimeSpans in the settings and are held here as
			// seconds.
			SmoothScrollingDuration = textSettings.LineTransitionDuration.TotalSeconds;
			SmoothScrollingOffset = textSettings.LineTransitionOffset.TotalSeconds;
			SpeakerOutdent = textSettings.SpeakerOutdent;
			// Same four color assignments as the two scrolling-text color resets, repeated so this
			// group reset covers them too.
			ScrollingTextNormalColor = textSettings.TextStyle.Fill.PredominantColor.Value;
			ScrollingTextNormalBackgroundColor = textSettings.BackgroundFill.PredominantColor.Value;
			ScrollingTextEmphasizedColor = textSettings.EmphasizedTextStyle.Fill.PredominantColor.Value;
			ScrollingTextEmphasizedBackgroundColor = textSettings.EmphasizedBackgroundFill.PredominantColor.Value;
		}

		/// <summary>
		/// Resets the transcript text options from the Presentation defaults. Line spacing alone
		/// comes from ResetTranscriptTextLineSpacing instead of from textSettings.
		/// </summary>
		public async Task HandleTranscriptTextPublishedAsTextOnlyDefaultClick()
		{
			var defaults = await GetDefaults();
			var presentationSettings = defaults.Presentation;
			var textSettings = presentationSettings.TranscriptTextSettings;
			// Same weight rule as for scrolling text: any weight above 400 reads as bold.
			IsTranscriptTextBold = (int)textSettings.TextStyle.Format.Weight > 400;
			TranscriptTextFontSize = textSettings.TextStyle.Format.FontSize;
			ResetTranscriptTextLineSpacing();
			TranscriptTextShowPageLines = textSettings.IncludePageLines;
			TranscriptPageLineGapWidth = textSettings.PageLineGapWidth;
			// Falls back to the first transcript font when the default family is not one of the
			// listed names.
			SelectedTranscriptTextFontFamily = TranscriptTextFontFamilies.FirstOrDefault(f => f?.Value == textSettings.TextStyle.Format.FontFamily) ?? TranscriptTextFontFamilies.FirstOrDefault();
			TranscriptTextColor = textSettings.TextStyle.Fill.PredominantColor.Value;
			TranscriptTextBackgroundColor = textSettings.BackgroundFill.PredominantColor.Value;
			TranscriptTextSpeakerOutdent = textSettings.SpeakerOutdent;
			// ScrollingTextStepSize belongs to the transcript text settings, not to the
			// designation scrolling settings, so it is reset with the transcript group.
			ScrollingTextStepSize = textSettings.ScrollingTextStepSize;
		}

		/// <summary>
		/// Resets the single transcript viewer option, the opacity of unsynched text.
		/// </summary>
		public async Task HandleTranscriptViewerPaneDefaultClick()
		{
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;
			UnsynchedTextOpacity = defaultSettings.TranscriptUnsynchedTextStyle.Opacity;
		}

		public double PauseIndicatorThreshold
		{
			get { return _pauseIndicatorThreshold; }
			set
			{
				// Each time-based setter stores seconds after ConstrainNonNegative(3600), so the
				// getter returns the limited value rather than the one assigned.
				Notifier.SetProperty(ref _pauseIndicatorThreshold, value.ConstrainNonNegative(3600), nameof(PauseIndicatorThreshold));
			}
		}

		/// <summary>
		/// Reload fills this through SetItems; until then it is empty, and the preset reset falls
		/// back to its first item.
		/// </summary>
		public Options<VideoSizePreset> VideoSizePresets { get; } = new Options<VideoSizePreset>();

		/// <summary>
		/// A null selection is saved as VideoSizePreset.QuarterScreen by SaveChangesInternal.
		/// </summary>
		public Option<VideoSizePreset>? SelectedVideoSizePreset
		{
			get { return _selectedVideoSizePreset; }
			set
			{
				Notifier.SetProperty(ref _selectedVideoSizePreset, value, nameof(SelectedVideoSizePreset));
			}
		}

		public Options<VideoPositionPreset> VideoPositionPresets { get; } = new Options<VideoPositionPreset>();

		/// <summary>
		/// A null selection is saved as VideoPositionPreset.TopLeft by SaveChangesInternal.
		/// </summary>
		public Option<VideoPositionPreset>? SelectedVideoPositionPreset
		{
			get { return _selectedVideoPositionPreset; }
			set
			{
				Notifier.SetProperty(ref _selectedVideoPositionPreset, value, nameof(SelectedVideoPositionPreset));
			}
		}

		public bool UseSplitScreenForDynamicLinks
		{
			get { return _useSplitScreenForDynamicLinks; }
			set
			{
				Notifier.SetProperty(ref _useSplitScreenForDynamicLinks, value, nameof(UseSplitScreenForDynamicLinks));
			}
		}

		/// <summary>
		/// Loaded and saved with PrefetchDelay; none of the reset methods in this class restores
		/// either of them.
		/// </summary>
		public bool PrefetchDesignationMedia
		{
			get { return _prefetchDesignationMedia; }
			set
			{
				Notifier.SetProperty(ref _prefetchDesignationMedia, value, nameof(PrefetchDesignationMedia));
			}
		}

		/// <summary>
		/// Saved as a TimeSpan via TimeSpan.FromSeconds, like the other second-valued properties.
		/// </summary>
		public double PrefetchDelay
		{
			get { return _prefetchDelay; }
			set
			{
				Notifier.SetProperty(ref _prefetchDelay, value.ConstrainNonNegative(3600), nameof(PrefetchDelay));
			}
		}

		public double CueStep
		{
			get { return _cueStep; }
			set
			{
				// Seconds that SaveChangesInternal converts to the CueStep TimeSpan.
				Notifier.SetProperty(ref _cueStep, value.ConstrainNonNegative(3600), nameof(CueStep));
			}
		}

		public double LinkPadding
		{
			get { return _linkPadding; }
			set
			{
				Notifier.SetProperty(ref _linkPadding, value.ConstrainNonNegative(3600), nameof(LinkPadding));
			}
		}

		public bool ResumePlaybackAfterCueStep
		{
			get { return _resumePlaybackAfterCueStep; }
			set
			{
				Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value, nameof(ResumePlaybackAfterCueStep));
			}
		}

		public bool ClearScreenWhenPlaybackCompletes
		{
			get { return _clearScreenWhenPlaybackCompletes; }
			set
			{
				Notifier.SetProperty(ref _clearScreenWhenPlaybackCompletes, value, nameof(ClearScreenWhenPlaybackCompletes));
			}
		}

		/// <summary>
		/// Reload replaces its contents with four fixed font names, so any stored family outside
		/// that list is shown as the first entry.
		/// </summary>
		public Options<string> ScrollingTextFontFamilies { get; } = new Options<string>();

		public Option<string>? SelectedScrollingTextFontFamily
		{
			get { return _selectedScrollingTextFontFamily; }
			set
			{
				Notifier.SetProperty(ref _selectedScrollingTextFontFamily, value, nameof(SelectedScrollingTextFontFamily));
			}
		}

		/// <summary>
		/// Limited by Constrain(8, 120). On save, the same size is written to both the normal and
		/// emphasized text styles.
		/// </summary>
		public float ScrollingTextFontSize
		{
			get { return _scrollingTextFontSize; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextFontSize, value.Constrain(8, 120), nameof(ScrollingTextFontSize));
			}
		}

		/// <summary>
		/// Applies to normal and emphasized text alike, because SaveChangesInternal copies the
		/// weight into both styles.
		/// </summary>
		public bool IsScrollingTextBold
		{
			get { return _isScrollingTextBold; }
			set
			{
				Notifier.SetProperty(ref _isScrollingTextBold, value, nameof(IsScrollingTextBold));
			}
		}

		/// <summary>
		/// Loaded from and saved to ScrollingTextSettings.ShowAdjacentDesignationText.
		/// </summary>
		public bool ScrollingTextMergeAdjacent
		{
			get { return _scrollingTextMergeAdjacent; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextMergeAdjacent, value, nameof(ScrollingTextMergeAdjacent));
			}
		}

		public double SmoothScrollingDuration
		{
			get { return _smoothScrollingDuration; }
			set
			{
				// Saved as ScrollingTextSettings.LineTransitionDuration.
				Notifier.SetProperty(ref _smoothScrollingDuration, value.ConstrainNonNegative(3600), nameof(SmoothScrollingDuration));
			}
		}

		public double SmoothScrollingOffset
		{
			get { return _smoothScrollingOffset; }
			set
			{
				// Saved as ScrollingTextSettings.LineTransitionOffset, limited by Constrain(0,
				// 3600).
				Notifier.SetProperty(ref _smoothScrollingOffset, value.Constrain(0, 3600), nameof(SmoothScrollingOffset));
			}
		}

		/// <summary>
		/// Backed by _scrollingTextSpacing and limited by Constrain(0, 792).
		/// </summary>
		public float ScrollingTextLineSpacing
		{
			get { return _scrollingTextSpacing; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextSpacing, value.Constrain(0, 792), nameof(ScrollingTextLineSpacing));
			}
		}

		/// <summary>
		/// Maintains ScrollingTextEmphasizedLineCount ≤ ScrollingTextLineCount from this side: once
		/// the limited count is stored, a smaller count drags the emphasized count down.
		/// </summary>
		public int ScrollingTextLineCount
		{
			get { return _scrollingTextLineCount; }
			set
			{
				// If SetProperty reports no change, the setter returns at once and neither the
				// cross-update nor the notification below runs. The field is stored before the
				// emphasized count is touched, so when the emphasized setter checks the line count
				// it already sees the new value and does not call back here.
				if (!Notifier.SetProperty(ref _scrollingTextLineCount, value.Constrain(0, 1000), out int actual, true, nameof(ScrollingTextLineCount)))
					return;

				// Compares the assigned value. With emphasized at 6, setting 4 stores 4 and lowers
				// emphasized to 4; setting -3 stores 0, and the -3 passed on is limited to 0 by
				// the emphasized setter.
				if (value < ScrollingTextEmphasizedLineCount)
					ScrollingTextEmphasizedLineCount = value;

				// The change notification for this property is raised here, after the paired count
				// has been adjusted.
				OnPropertyChanged(nameof(ScrollingTextLineCount));
			}
		}

		/// <summary>
		/// Mirrors ScrollingTextLineCount: raising the emphasized count above the line count raises
		/// the line count too. With line count 5, setting 8 gives 8 and 8, and the recursion stops
		/// because the line count setter then finds 8 is not below 8.
		/// </summary>
		public int ScrollingTextEmphasizedLineCount
		{
			get { return _scrollingTextEmphasizedLineCount; }
			set
			{
				if (!Notifier.SetProperty(ref _scrollingTextEmphasizedLineCount, value.Constrain(0, 1000), out int actual, true, nameof(ScrollingTextEmphasizedLineCount)))
					return;

				if (value > ScrollingTextLineCount)
					ScrollingTextLineCount = value;

				OnPropertyChanged(nameof(ScrollingTextEmphasizedLineCount));
			}
		}

		/// <summary>
		/// Saved as ScrollingTextSettings.UseHighlighterColor.
		/// </summary>
		public bool UseHighlighterColorForScrollingText
		{
			get { return _useHighlighterColorForScrollingText; }
			set
			{
				Notifier.SetProperty(ref _useHighlighterColorForScrollingText, value, nameof(UseHighlighterColorForScrollingText));
			}
		}

		/// <summary>
		/// Saved as ScrollingTextSettings.IncludePageLines.
		/// </summary>
		public bool ScrollingTextShowPageLines
		{
			get { return _scrollingTextShowPageLines; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextShowPageLines, value, nameof(ScrollingTextShowPageLines));
			}
		}

		/// <summary>
		/// Gap width for the designation text; the transcript has its own
		/// TranscriptPageLineGapWidth with the same 0–792 limit.
		/// </summary>
		public float PageLineGapWidth
		{
			get { return _pageLineGapWidth; }
			set
			{
				Notifier.SetProperty(ref _pageLineGapWidth, value.Constrain(0.0f, 792), nameof(PageLineGapWidth));
			}
		}

		/// <summary>
		/// Colors are edited as plain Color values. Reload reads the fill's PredominantColor, and
		/// SaveChangesInternal writes a new SolidColorBrush, so after a save the fill is a solid
		/// brush of this color.
		/// </summary>
		public Color ScrollingTextNormalColor
		{
			get { return _scrollingTextNormalColor; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextNormalColor, value, nameof(ScrollingTextNormalColor));
			}
		}

		public Color ScrollingTextNormalBackgroundColor
		{
			get { return _scrollingTextNormalBackgroundColor; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextNormalBackgroundColor, value, nameof(ScrollingTextNormalBackgroundColor));
			}
		}

		/// <summary>
		/// Backed by _scrolingTextEmphasizedColor and saved as the fill of the emphasized text
		/// style.
		/// </summary>
		public Color ScrollingTextEmphasizedColor
		{
			get { return _scrolingTextEmphasizedColor; }
			set
			{
				Notifier.SetProperty(ref _scrolingTextEmphasizedColor, value, nameof(ScrollingTextEmphasizedColor));
			}
		}

		/// <summary>
		/// Saved as ScrollingTextSettings.EmphasizedBackgroundFill.
		/// </summary>
		public Color ScrollingTextEmphasizedBackgroundColor
		{
			get { return _scrollingTextEmphasizedBackgroundColor; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextEmphasizedBackgroundColor, value, nameof(ScrollingTextEmphasizedBackgroundColor));
			}
		}

		public bool IsSmoothScrollingEnabled
		{
			get { return _isSmoothScrollingEnabled; }
			set
			{
				Notifier.SetProperty(ref _isSmoothScrollingEnabled, value, nameof(IsSmoothScrollingEnabled));
			}
		}

		/// <summary>
		/// Loaded from and saved to ScrollingTextSettings.IsVisible.
		/// </summary>
		public bool IsDesignationTextEnabled
		{
			get { return _isDesignationTextEnabled; }
			set
			{
				Notifier.SetProperty(ref _isDesignationTextEnabled, value, nameof(IsDesignationTextEnabled));
			}
		}

		public bool BeginPlaybackWhenPresenting
		{
			get { return _beginPlaybackWhenPresenting; }
			set
			{
				Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value, nameof(BeginPlaybackWhenPresenting));
			}
		}

		/// <summary>
		/// Limited to 0–1 and stored on the designation settings' TranscriptUnsynchedTextStyle,
		/// even though it affects transcript text.
		/// </summary>
		public float UnsynchedTextOpacity
		{
			get { return _unsynchedTextOpacity; }
			set
			{
				Notifier.SetProperty(ref _unsynchedTextOpacity, value.Constrain(0, 1), nameof(UnsynchedTextOpacity));
			}
		}

		/// <summary>
		/// Limited to 0–792 and saved to the transcript text settings.
		/// </summary>
		public float ScrollingTextStepSize
		{
			get { return _scrollingTextStepSize; }
			set
			{
				Notifier.SetProperty(ref _scrollingTextStepSize, value.Constrain(0, 792), nameof(ScrollingTextStepSize));
			}
		}

		// Speaker outdent for designations
		public float SpeakerOutdent
		{
			get { return _speakerOutdent; }
			set
			{
				Notifier.SetProperty(ref _speakerOutdent, value.Constrain(0, 792), nameof(SpeakerOutdent));
			}
		}

		// Speaker outdent for transcripts
		public float TranscriptTextSpeakerOutdent
		{
			get { return _transcriptTextSpeakerOutdent; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextSpeakerOutdent, value.Constrain(0, 792), nameof(TranscriptTextSpeakerOutdent));
			}
		}

		/// <summary>
		/// A separate list from ScrollingTextFontFamilies. Reload builds its own Option objects for
		/// it, so each selection refers to an item in its own list.
		/// </summary>
		public Options<string> TranscriptTextFontFamilies { get; } = new Options<string>();

		public Option<string>? SelectedTranscriptTextFontFamily
		{
			get { return _selectedTranscriptTextFontFamily; }
			set
			{
				Notifier.SetProperty(ref _selectedTranscriptTextFontFamily, value, nameof(SelectedTranscriptTextFontFamily));
			}
		}

		/// <summary>
		/// Limited by Constrain(8, 120), the same range as the scrolling text size.
		/// </summary>
		public float TranscriptTextFontSize
		{
			get { return _transcriptTextFontSize; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextFontSize, value.Constrain(8, 120), nameof(TranscriptTextFontSize));
			}
		}

		public bool IsTranscriptTextBold
		{
			get { return _isTranscriptTextBold; }
			set
			{
				Notifier.SetProperty(ref _isTranscriptTextBold, value, nameof(IsTranscriptTextBold));
			}
		}

		/// <summary>
		/// Backed by _transcriptTextSpacing and written to TranscriptTextSettings.LineSpacing.
		/// </summary>
		public float TranscriptTextLineSpacing
		{
			get { return _transcriptTextSpacing; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextSpacing, value.Constrain(0f, 792), nameof(TranscriptTextLineSpacing));
			}
		}

		public bool TranscriptTextShowPageLines
		{
			get { return _transcriptTextShowPageLines; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextShowPageLines, value, nameof(TranscriptTextShowPageLines));
			}
		}

		public float TranscriptPageLineGapWidth
		{
			get { return _transcriptPageLineGapWidth; }
			set
			{
				Notifier.SetProperty(ref _transcriptPageLineGapWidth, value.Constrain(0f, 792f), nameof(TranscriptPageLineGapWidth));
			}
		}

		/// <summary>
		/// Backed by _transcriptTextNormalColor and saved as a SolidColorBrush in
		/// TranscriptTextSettings.TextStyle.Fill.
		/// </summary>
		public Color TranscriptTextColor
		{
			get { return _transcriptTextNormalColor; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextNormalColor, value, nameof(TranscriptTextColor));
			}
		}

		public Color TranscriptTextBackgroundColor
		{
			get { return _transcriptTextBackgroundColor; }
			set
			{
				Notifier.SetProperty(ref _transcriptTextBackgroundColor, value, nameof(TranscriptTextBackgroundColor));
			}
		}

		public bool IsFindReplaceTranscriptTextEnabled
		{
			get { return _isFindReplaceTranscriptTextEnabled; }
			set
			{
				Notifier.SetProperty(ref _isFindReplaceTranscriptTextEnabled, value, nameof(IsFindReplaceTranscriptTextEnabled));
			}
		}

		/// <summary>
		/// Stored on the designation settings and reset by HandleDocumentLinksDefaultClick.
		/// </summary>
		public bool EnableDocumentLinks
		{
			get { return _enableDocumentLinks; }
			set
			{
				Notifier.SetProperty(ref _enableDocumentLinks, value, nameof(EnableDocumentLinks));
			}
		}

		/// <summary>
		/// Loaded and saved with the designation settings; HandleDocumentLinksDefaultClick does not
		/// reset it.
		/// </summary>
		public bool AllowOnTheFlyLinksWithShowMedia
		{
			get { return _allowOnTheFlyLinksWithShowMedia; }
			set
			{
				Notifier.SetProperty(ref _allowOnTheFlyLinksWithShowMedia, value, nameof(AllowOnTheFlyLinksWithShowMedia));
			}
		}

		#region Overrides

		/// <summary>
		/// Copies the stored settings into every edited property and rebuilds the four option
		/// lists. Missing fill colors fall back to defaults: designation colors to GetDefaults,
		/// transcript colors to a newly constructed PresentationSettings.
		/// </summary>
		public override async Task Reload(bool reloadCaseSettings)
		{
			var settings = ViewModelContext.AppSettings.Designations;
			var defaults = await GetDefaults();
			var defaultSettings = defaults.Designations;

			CueStep = (float)settings.CueStep.TotalSeconds;
			ResumePlaybackAfterCueStep = settings.ResumePlaybackAfterCueStep;
			// New Option objects are created on every Reload, so the selections below are taken
			// from these arrays rather than from the earlier list contents.
			var videoSizePresets = new[]
			{
				Option.Create("Quarter Screen", VideoSizePreset.QuarterScreen),
				Option.Create("Sixth Screen", VideoSizePreset.SixthScreen),
				Option.Create("Eighth Screen", VideoSizePreset.EighthScreen),
			}.AsReadOnlyArray();

			var videoPositionPresets = new[]
			{
				Option.Create("Top Left", VideoPositionPreset.TopLeft),
				Option.Create("Top Right", VideoPositionPreset.TopRight),
				Option.Create("Middle Left", VideoPositionPreset.MiddleLeft),
				Option.Create("Middle Right", VideoPositionPreset.MiddleRight),
				Option.Create("Bottom Left", VideoPositionPreset.BottomLeft),
				Option.Create("Bottom Right", VideoPositionPreset.BottomRight),
			}.AsReadOnlyArray();

			var designationTextFontFamilies = new[]
			{
				new Option<string>("Arial"),
				new Option<string>("Courier New"),
				new Option<string>("Source Sans Pro"),
				new Option<string>("Times New Roman")
			}.AsReadOnlyArray();

			var transcriptTextFontFamilies = new[]
			{
				new Option<string>("Arial"),
				new Option<string>("Courier New"),
				new Option<string>("Source Sans Pro"),
				new Option<string>("Times New Roman")
			}.AsReadOnlyArray();

			// The selection is set before SetItems replaces the list. The match is by exact font
			// name, so a stored family not among the four selects "Arial", the first entry.
			SelectedScrollingTextFontFamily = designationTextFontFamilies.FirstOrDefault(f => f.Value == settings.ScrollingTextSettings.TextStyle.Format.FontFamily) ?? designationTextFontFamilies.FirstOrDefault();
			ScrollingTextFontFamilies.SetItems(designationTextFontFamilies);
			ScrollingTextFontSize = settings.ScrollingTextSettings.TextStyle.Format.FontSize;
			IsScrollingTextBold = (int)settings.ScrollingTextSettings.TextStyle.Format.Weight > 400;
			PageLineGapWidth = settings.ScrollingTextSettings.PageLineGapWidth;
			SpeakerOutdent = settings.ScrollingTextSettings.SpeakerOutdent;
			// Fill?. covers a missing fill and ?? covers a fill with no predominant color; in
			// either case the color from GetDefaults is used.
			ScrollingTextNormalColor = settings.ScrollingTextSettings.TextStyle.Fill?.PredominantColor ?? defaultSettings.ScrollingTextSettings.TextStyle.Fill.PredominantColor.Value;
			ScrollingTextNormalBackgroundColor = settings.ScrollingTextSettings.BackgroundFill.PredominantColor ?? defaultSettings.ScrollingTextSettings.BackgroundFill.PredominantColor.Value;
			ScrollingTextEmphasizedColor = settings.ScrollingTextSettings.EmphasizedTextStyle.Fill?.PredominantColor ?? defaultSettings.ScrollingTextSettings.EmphasizedTextStyle.Fill.PredominantColor.Value;
			ScrollingTextEmphasizedBackgroundColor = settings.ScrollingTextSettings.EmphasizedBackgroundFill.PredominantColor ?? defaultSettings.ScrollingTextSettings.EmphasizedBackgroundFill.PredominantColor.Value;

			// The fallback to index 0 selects Quarter Screen and Top Left, the same values
			// SaveChangesInternal writes for a null selection.
			SelectedVideoSizePreset = videoSizePresets.FirstOrDefault(p => p.Value == settings.VideoSize) ?? videoSizePresets[0];
			SelectedVideoPositionPreset = videoPositionPresets.FirstOrDefault(p => p.Value == settings.VideoPosition) ?? videoPositionPresets[0];

			VideoSizePresets.SetItems(videoSizePresets);
			VideoPositionPresets.SetItems(videoPositionPresets);
			PauseIndicatorThreshold = settings.PauseIndicatorThreshold.TotalSeconds;
			BeginPlaybackWhenPresenting = settings.BeginPlaybackWhenPresenting;
			ScrollingTextShowPageLines = settings.ScrollingTextSettings.IncludePageLines;
			IsSmoothScrollingEnabled = settings.ScrollingTextSettings.UseSmoothScrolling;
			IsDesignationTextEnabled = settings.ScrollingTextSettings.IsVisible;
			SmoothScrollingDuration = settings.ScrollingTextSettings.LineTransitionDuration.TotalSeconds;
			SmoothScrollingOffset = settings.ScrollingTextSettings.LineTransitionOffset.TotalSeconds;
			LinkPadding = settings.LinkPadding.TotalSeconds;
			ScrollingTextLineSpacing = settings.ScrollingTextSettings.LineSpacing;
			// The line count is set before the emphasized count. From old values 10/8, a stored
			// 4/2 passes through 4/4 and ends at 4/2. A stored pair with emphasized above the line
			// count, such as 3/5, ends at 5/5.
			ScrollingTextLineCount = settings.ScrollingTextSettings.LineCount;
			ScrollingTextEmphasizedLineCount = settings.ScrollingTextSettings.EmphasizedLineCount;
			UseHighlighterColorForScrollingText = settings.ScrollingTextSettings.UseHighlighterColor;
			UseSplitScreenForDynamicLinks = settings.UseSplitScreenForDynamicLinks;
			ScrollingTextMergeAdjacent = settings.ScrollingTextSettings.ShowAdjacentDesignationText;
			PrefetchDesignationMedia = settings.PrefetchDesignationMedia;
			PrefetchDelay = settings.PrefetchDelay.TotalSeconds;
			ClearScreenWhenPlaybackCompletes = settings.BlankScreenWhenPresentedDesignationCompletes;
			UnsynchedTextOpacity = settings.TranscriptUnsynchedTextStyle.Opacity;

			// Transcript values come from the Presentation branch of the app settings, while the
			// link options at the end return to the designation settings.
			var transcriptTextSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;
			// Used only for the transcript color fallbacks when the stored fills give no
			// predominant color.
			var transcriptTextDefaults = new PresentationSettings();

			SelectedTranscriptTextFontFamily = transcriptTextFontFamilies.FirstOrDefault(f => f.Value == transcriptTextSettings.TextStyle.Format.FontFamily) ?? transcriptTextFontFamilies.FirstOrDefault();
			TranscriptTextFontFamilies.SetItems(transcriptTextFontFamilies);
			TranscriptTextFontSize = transcriptTextSettings.TextStyle.Format.FontSize;
			IsTranscriptTextBold = (int)transcriptTextSettings.TextStyle.Format.Weight > 400;
			TranscriptTextColor = transcriptTextSettings.TextStyle.Fill?.PredominantColor ?? transcriptTextDefaults.TranscriptTextSettings.TextStyle.Fill.PredominantColor.Value;
			TranscriptTextBackgroundColor = transcriptTextSettings.BackgroundFill.PredominantColor ?? transcriptTextDefaults.TranscriptTextSettings.BackgroundFill.PredominantColor.Value;
			TranscriptTextShowPageLines = transcriptTextSettings.IncludePageLines;
			TranscriptTextLineSpacing = transcriptTextSettings.LineSpacing;
			TranscriptPageLineGapWidth = transcriptTextSettings.PageLineGapWidth;
			TranscriptTextSpeakerOutdent = transcriptTextSettings.SpeakerOutdent;
			ScrollingTextStepSize = transcriptTextSettings.ScrollingTextStepSize;
			EnableDocumentLinks = settings.EnableDocumentLinks;
			AllowOnTheFlyLinksWithShowMedia = settings.AllowOnTheFlyLinksWithShowMedia;
		}

		/// <summary>
		/// Always returns true; range limits are applied in the property setters instead.
		/// </summary>
		public override bool Validate()
		{
			return true;
		}

		/// <summary>
		/// Changes the AppSettings objects in place through SaveChangesInternal.
		/// </summary>
		public override Task SaveChanges()
		{
			var settings = ViewModelContext.AppSettings.Designations;
			var transcriptTextSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;

			return SaveChangesInternal(settings, transcriptTextSettings);
		}

		/// <summary>
		/// Shared writer used by SaveChanges on the live settings and by IsDirty on clones, so
		/// saving and the dirty check cover the same properties. It converts seconds back to
		/// TimeSpan, replaces each fill with a new SolidColorBrush and returns an already completed
		/// task.
		/// </summary>
		private Task SaveChangesInternal(DesignationSettings settings, ScrollingTextSettings transcriptTextSettings)
		{
			settings.PauseIndicatorThreshold = TimeSpan.FromSeconds(PauseIndicatorThreshold);
			// A null selection saves the first preset of each list.
			settings.VideoSize = SelectedVideoSizePreset?.Value ?? VideoSizePreset.QuarterScreen;
			settings.VideoPosition = SelectedVideoPositionPreset?.Value ?? VideoPositionPreset.TopLeft;
			settings.ScrollingTextSettings.IncludePageLines = ScrollingTextShowPageLines;
			settings.ScrollingTextSettings.UseSmoothScrolling = IsSmoothScrollingEnabled;
			settings.ScrollingTextSettings.IsVisible = IsDesignationTextEnabled;
			settings.ScrollingTextSettings.LineTransitionDuration = TimeSpan.FromSeconds(SmoothScrollingDuration);
			settings.ScrollingTextSettings.LineTransitionOffset = TimeSpan.FromSeconds(SmoothScrollingOffset);
			settings.ScrollingTextSettings.SpeakerOutdent = SpeakerOutdent;
			settings.LinkPadding = TimeSpan.FromSeconds(LinkPadding);
			settings.ScrollingTextSettings.EmphasizedLineCount = ScrollingTextEmphasizedLineCount;
			settings.ScrollingTextSettings.LineCount = ScrollingTextLineCount;
			settings.ScrollingTextSettings.LineSpacing = ScrollingTextLineSpacing;
			settings.ScrollingTextSettings.UseHighlighterColor = UseHighlighterColorForScrollingText;
			settings.UseSplitScreenForDynamicLinks = UseSplitScreenForDynamicLinks;
			settings.PrefetchDesignationMedia = PrefetchDesignationMedia;
			settings.PrefetchDelay = TimeSpan.FromSeconds(PrefetchDelay);
			settings.CueStep = TimeSpan.FromSeconds(CueStep);
			settings.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;
			settings.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;

			// A null font selection keeps the family already in the settings instead of clearing
			// it.
			settings.ScrollingTextSettings.TextStyle.Format.FontFamily = SelectedScrollingTextFontFamily?.Value ?? settings.ScrollingTextSettings.TextStyle.Format.FontFamily;
			settings.ScrollingTextSettings.TextStyle.Format.FontSize = ScrollingTextFontSize;
			settings.ScrollingTextSettings.TextStyle.Format.Weight = IsScrollingTextBold ? TextWeight.Bold : TextWeight.Normal;
			settings.ScrollingTextSettings.TextStyle.Fill = new SolidColorBrush(ScrollingTextNormalColor);
			// The emphasized style copies family, size and weight from the normal style, so only
			// its colors can differ. The family is read after the normal family has been updated
			// above.
			settings.ScrollingTextSettings.EmphasizedTextStyle.Format.FontFamily = settings.ScrollingTextSettings.TextStyle.Format.FontFamily;
			settings.ScrollingTextSettings.EmphasizedTextStyle.Format.FontSize = ScrollingTextFontSize;
			settings.ScrollingTextSettings.EmphasizedTextStyle.Format.Weight = IsScrollingTextBold ? TextWeight.Bold : TextWeight.Normal;
			settings.ScrollingTextSettings.EmphasizedTextStyle.Fill = new SolidColorBrush(ScrollingTextEmphasizedColor);
			settings.ScrollingTextSettings.BackgroundFill = new SolidColorBrush(ScrollingTextNormalBackgroundColor);
			settings.ScrollingTextSettings.EmphasizedBackgroundFill = new SolidColorBrush(ScrollingTextEmphasizedBackgroundColor);
			settings.ScrollingTextSettings.ShowAdjacentDesignationText = ScrollingTextMergeAdjacent;
			settings.BlankScreenWhenPresentedDesignationCompletes = ClearScreenWhenPlaybackCompletes;
			settings.ScrollingTextSettings.PageLineGapWidth = PageLineGapWidth;

			settings.TranscriptUnsynchedTextStyle.Opacity = UnsynchedTextOpacity;

			// The remaining writes target the transcript text settings passed in, which belong to
			// the presentation settings rather than to DesignationSettings.
			transcriptTextSettings.IncludePageLines = TranscriptTextShowPageLines;
			transcriptTextSettings.LineSpacing = TranscriptTextLineSpacing;
			// As with the scrolling font, a null selection leaves the stored transcript family
			// unchanged.
			transcriptTextSettings.TextStyle.Format.FontFamily = SelectedTranscriptTextFontFamily?.Value ?? transcriptTextSettings.TextStyle.Format.FontFamily;
			transcriptTextSettings.TextStyle.Format.FontSize = TranscriptTextFontSize;
			transcriptTextSettings.TextStyle.Format.Weight = IsTranscriptTextBold ? TextWeight.Bold : TextWeight.Normal;
			transcriptTextSettings.TextStyle.Fill = new SolidColorBrush(TranscriptTextColor);
			transcriptTextSettings.BackgroundFill = new SolidColorBrush(TranscriptTextBackgroundColor);
			transcriptTextSettings.PageLineGapWidth = TranscriptPageLineGapWidth;
			transcriptTextSettings.ScrollingTextStepSize = ScrollingTextStepSize;
			transcriptTextSettings.SpeakerOutdent = TranscriptTextSpeakerOutdent;

			settings.EnableDocumentLinks = EnableDocumentLinks;
			settings.AllowOnTheFlyLinksWithShowMedia = AllowOnTheFlyLinksWithShowMedia;

			return Task.CompletedTask;
		}

		/// <summary>
		/// Tells whether saving would change anything. It clones both settings objects with
		/// Clone(true), writes the current property values into the clones through
		/// SaveChangesInternal, and compares each clone with its source using IsEquivalent.
		/// </summary>
		public override async Task<bool> IsDirty()
		{
			var originalDesignationSettings = ViewModelContext.AppSettings.Designations;
			var originalTranscriptSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;

			var currentDesignationSettings = originalDesignationSettings.Clone(true);
			var currentTranscriptSettings = originalTranscriptSettings.Clone(true);

			await SaveChangesInternal(currentDesignationSettings, currentTranscriptSettings);

			// Dirty when either pair differs; a change only to the transcript font size still
			// returns true.
			return !originalDesignationSettings.IsEquivalent(currentDesignationSettings)
				|| !originalTranscriptSettings.IsEquivalent(currentTranscriptSettings);
		}

		#endregion

		#region Fields

		/// <summary>
		/// Backing fields for the properties above; the setters write them through
		/// Notifier.SetProperty after applying each property's limits.
		/// </summary>
		private double _pauseIndicatorThreshold;
		private Option<VideoSizePreset>? _selectedVideoSizePreset;
		private Option<VideoPositionPreset>? _selectedVideoPositionPreset;
		private Option<string>? _selectedScrollingTextFontFamily;
		private bool _isDesignationTextEnabled;
		private bool _isSmoothScrollingEnabled;
		private double _smoothScrollingDuration;
		private double _smoothScrollingOffset;
		private bool _scrollingTextShowPageLines;
		private float _scrollingTextSpacing;
		/// <summary>
		/// Kept no smaller than _scrollingTextEmphasizedLineCount by the two count setters, not by
		/// anything here.
		/// </summary>
		private int _scrollingTextLineCount;
		private bool _useSplitScreenForDynamicLinks;
		private double _prefetchDelay;
		private bool _prefetchDesignationMedia;
		private bool _useHighlighterColorForScrollingText;
		private float _scrollingTextFontSize;
		private bool _isScrollingTextBold;
		private double _cueStep;
		private bool _resumePlaybackAfterCueStep;
		private double _linkPadding;
		private int _scrollingTextEmphasizedLineCount;
		private bool _clearScreenWhenPlaybackCompletes;
		private bool _scrollingTextMergeAdjacent;
		private Color _scrollingTextNormalColor;
		private Color _scrollingTextNormalBackgroundColor;
		private Color _scrolingTextEmphasizedColor;
		private Color _scrollingTextEmphasizedBackgroundColor;
		private float _transcriptPageLineGapWidth;
		private float _pageLineGapWidth;
		private float _scrollingTextStepSize;
		private Option<string>? _selectedTranscriptTextFontFamily;
		private float _transcriptTextFontSize;
		private bool _isTranscriptTextBold;
		private float _transcriptTextSpacing;
		private bool _transcriptTextShowPageLines;
		private Color _transcriptTextNormalColor;
		private Color _transcriptTextBackgroundColor;
		private float _speakerOutdent;
		private float _transcriptTextSpeakerOutdent;
		private bool _beginPlaybackWhenPresenting;
		private bool _isFindReplaceTranscriptTextEnabled;
		private bool _allowOnTheFlyLinksWithShowMedia;
		private float _unsynchedTextOpacity;
		private bool _enableDocumentLinks;

		#endregion
	}
}
