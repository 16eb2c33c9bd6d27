/*
 * Runs the presentation preferences pane. It keeps an editable copy of the presentation settings
 * in change-notifying properties, fills them from ViewModelContext.AppSettings.Presentation in
 * Reload, and writes them back in SaveChanges. Several values change shape on the way: inverted
 * booleans, the two double-click-to-erase flags merged into one option, the playback time split
 * into a checkbox plus a mode, and a hex string parsed into a border color. The
 * Handle...DefaultClick methods reset groups of values from GetDefaults or from constants without
 * saving. IsDirty runs the save path on a cloned settings object and compares the clone with the
 * live one.
 */
using OblaRo.Collections;
using OblaRo.Commands.Annotations;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Graphics.Text;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Registered with a SingleInstance scope under IPresentationPreferencesViewModel. The same
/// instance, and therefore any unsaved edits, is kept between uses of the pane until Reload
/// overwrites them.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPresentationPreferencesViewModel))]
public sealed class PresentationPreferencesViewModel : PreferencesPaneViewModelBase, IPresentationPreferencesViewModel
{
    #region Fields

    /// <summary>
    /// Called once for each EditHotkey request, so every edit gets a fresh editor object.
    /// </summary>
    private readonly Func<IEditHotkeyViewModel> _editHotkeyModelFactory;
    /// <summary>
    /// Null until a transition is chosen. The SelectedTransition getter then falls back to the
    /// first entry in Transitions.
    /// </summary>
    private Option<Transition>? _selectedTransition;
    /// <summary>
    /// Stored as a TimeSpan but exposed to the view in seconds through TransitionDurationSeconds.
    /// </summary>
    private TimeSpan _transitionDuration;
    private bool _autoPrefetchMedia;
    /// <summary>
    /// Holds one of the DoubleClickToEraseOptions entries. Save and Reload map it to and from the
    /// settings' pair of booleans.
    /// </summary>
    private Option<DoubleClickToEraseMode>? _doubleClickToErase;
    private float _splitScreenGap;
    private float _scrollingPageGap;
    private float _nudgeDegrees;
    private bool _showErrors;
    private bool _showStatusBarOnLaunch;
    private bool _showToolbarOnLaunch;
    private bool _isPresentationRenderCacheDisabled;
    private bool _showDebugOverlays;
    private bool _isPerDisplayScalingDisabled;
    private float _renderQuality;
    private int _presentationMaxVerticalResolution;
    private int _mediaMaxPixelCount;
    private bool _showPlaybackTimeInStatusBar;
    /// <summary>
    /// The mode chosen for the playback time. It only reaches the settings when
    /// ShowPlaybackTimeInStatusBar is true.
    /// </summary>
    private Option<StatusBarPlaybackTimeMode>? _statusBarPlaybackTime;
    private int _presentationUndoHistory;
    /// <summary>
    /// Kept as text so the view can bind it to an input box. SaveChangesInternal parses it and
    /// ignores it when Color.TryParse fails.
    /// </summary>
    private string? _presentationBorderColorHex;
    private bool _isToolbarDocked;
    private Option<Side>? _selectedToolbarPosition;
    private Option<StatusBarPosition>? _selectedStatusBarPosition;
    private float _statusBarTextFontSize;
    private bool _isStatusBarTextBold;
    private Color _statusBarTextColor;
    private float _statusBarTextOpacity;
    private bool _confirmWhenClosingPresentation;
    /// <summary>
    /// Backing field for StatusBarHideIdWhenPlaybackTimeShown.
    /// </summary>
    private bool _statusBarShowID;
    private bool _statusBarShowMilliseconds;
    /// <summary>
    /// Backing field for RedactToolColor.
    /// </summary>
    private Color _redactToolDefaultColor;
    private int _captureVerticalResolution;
    private bool _statusBarShowAudiovisualName;
    private bool _isHotkeyRequiredForScrolling;
    /// <summary>
    /// Backing field for StatusBarShowDesignationSceneId.
    /// </summary>
    private bool _statusBarShowDesignationId;

    #endregion

    #region Properties

    /// <summary>
    /// Filled by Reload from settings.TransitionOptions, plus a "Custom" entry when the saved
    /// transition matches none of them.
    /// </summary>
    public Options<Transition> Transitions { get; } = new();

    public Options<DoubleClickToEraseMode> DoubleClickToEraseOptions { get; } = new();

    public Options<StatusBarPlaybackTimeMode> StatusBarPlaybackTimeOptions { get; } = new();

    /// <summary>
    /// Holds the hotkey view models whose command is an IColorPresetCommandBase.
    /// SaveChangesInternal pairs them by index with settings.ColorPresets.
    /// </summary>
    public ObservableList<CommandHotkeyViewModel> ColorPresets { get; } = new();

    public Options<StatusBarPosition> StatusBarPositionPresets { get; } = new();

    public Options<Side> ToolbarPositionPresets { get; } = new();

    public Option<Transition>? SelectedTransition
    {
        // With nothing selected yet, this reports the first transition option.
        // HasTransitionDurationOption also reads through this getter, so it sees the same
        // fallback.
        get => _selectedTransition ?? Transitions.ReadOnly.FirstOrDefault();
        set
        {
            // Notifier.SetProperty returns false when the value is unchanged. In that case the
            // duration is not reloaded and no extra notifications are raised.
            if (!Notifier.SetProperty(ref _selectedTransition, value)) return;

            // Picking a timed transition replaces the duration shown with that transition's own
            // duration. For example, selecting one with a 0.75 s Duration sets
            // TransitionDurationSeconds to 0.75. Other transition kinds leave the last duration in
            // place.
            if (value?.Value is TimedTransition timedTransition)
            {
                TransitionDurationSeconds = timedTransition.Duration.TotalSeconds;
            }

            // HasTransitionDurationOption is computed and has no setter, so the view only
            // refreshes it through this explicit notification.
            OnPropertyChanged(nameof(HasTransitionDurationOption));
            OnPropertyChanged(nameof(SelectedTransition));
        }
    }

    public Option<StatusBarPosition>? SelectedStatusBarPosition
    {
        get => _selectedStatusBarPosition;
        set => Notifier.SetProperty(ref _selectedStatusBarPosition, value);
    }

    public Option<Side>? SelectedToolbarPosition
    {
        get => _selectedToolbarPosition;
        set => Notifier.SetProperty(ref _selectedToolbarPosition, value);
    }

    public bool IsToolbarDocked
    {
        get => _isToolbarDocked;
        set => Notifier.SetProperty(ref _isToolbarDocked, value);
    }

    /// <summary>
    /// True only for a TimedTransition, which is the only kind whose duration SaveChangesInternal
    /// writes back.
    /// </summary>
    public bool HasTransitionDurationOption => SelectedTransition?.Value is TimedTransition;

    public double TransitionDurationSeconds
    {
        get => _transitionDuration.TotalSeconds;
        // Converts seconds to a TimeSpan before comparing. For example, 1.5 is stored as
        // 00:00:01.5 and read back as 1.5.
        set => Notifier.SetProperty(ref _transitionDuration, TimeSpan.FromSeconds(value));
    }

    public bool AutoPrefetchMedia
    {
        get => _autoPrefetchMedia;
        set => Notifier.SetProperty(ref _autoPrefetchMedia, value);
    }

    public float SplitScreenGap
    {
        get => _splitScreenGap;
        // Limited by Constrain to the range 0 to 792 before storing, so out-of-range defaults or
        // settings are limited too when assigned here.
        set => Notifier.SetProperty(ref _splitScreenGap, value.Constrain(0, 792));
    }

    public float ScrollingPageGap
    {
        get => _scrollingPageGap;
        // Limited to the same 0 to 792 range as SplitScreenGap.
        set => Notifier.SetProperty(ref _scrollingPageGap, value.Constrain(0, 792));
    }

    public float NudgeDegrees
    {
        get => _nudgeDegrees;
        // Limited to the range 0 to 45 degrees.
        set => Notifier.SetProperty(ref _nudgeDegrees, value.Constrain(0, 45));
    }

    public Option<DoubleClickToEraseMode>? DoubleClickToErase
    {
        get => _doubleClickToErase;
        set => Notifier.SetProperty(ref _doubleClickToErase, value);
    }

    public Option<StatusBarPlaybackTimeMode>? StatusBarPlaybackTime
    {
        get => _statusBarPlaybackTime;
        set => Notifier.SetProperty(ref _statusBarPlaybackTime, value);
    }

    public bool IsPerDisplayScalingDisabled
    {
        get => _isPerDisplayScalingDisabled;
        set => Notifier.SetProperty(ref _isPerDisplayScalingDisabled, value);
    }

    public float RenderQuality
    {
        get => _renderQuality;
        // Limited to the range 0 to 10.
        set => Notifier.SetProperty(ref _renderQuality, value.Constrain(0f, 10f));
    }

    public int MediaMaxPixelCount
    {
        get => _mediaMaxPixelCount;
        // Limited to the range 65536 to 2000000000. For example, a saved value of 1000 is raised
        // to 65536 on Reload, and the raised value is written back on the next save.
        set => Notifier.SetProperty(ref _mediaMaxPixelCount, value.Constrain(65536, 2000000000));
    }

    public int PresentationMaxVerticalResolution
    {
        get => _presentationMaxVerticalResolution;
        // Limited to the range 480 to 4096 lines.
        set => Notifier.SetProperty(ref _presentationMaxVerticalResolution, value.Constrain(480, 4096));
    }

    public bool ShowDebugOverlays
    {
        get => _showDebugOverlays;
        set => Notifier.SetProperty(ref _showDebugOverlays, value);
    }

    public bool ShowToolbarOnLaunch
    {
        get => _showToolbarOnLaunch;
        set => Notifier.SetProperty(ref _showToolbarOnLaunch, value);
    }

    public bool ShowStatusBarOnLaunch
    {
        get => _showStatusBarOnLaunch;
        set => Notifier.SetProperty(ref _showStatusBarOnLaunch, value);
    }

    public bool ShowPlaybackTimeInStatusBar
    {
        get => _showPlaybackTimeInStatusBar;
        set => Notifier.SetProperty(ref _showPlaybackTimeInStatusBar, value);
    }

    public bool IsPresentationRenderCacheDisabled
    {
        get => _isPresentationRenderCacheDisabled;
        set => Notifier.SetProperty(ref _isPresentationRenderCacheDisabled, value);
    }

    public int PresentationUndoHistory
    {
        get => _presentationUndoHistory;
        // Limited to the range 1 to 1000000000, so a saved limit of 0 becomes 1.
        set => Notifier.SetProperty(ref _presentationUndoHistory, value.Constrain(1, 1000000000));
    }

    public string? PresentationBorderColorHex
    {
        get => _presentationBorderColorHex;
        set => Notifier.SetProperty(ref _presentationBorderColorHex, value);
    }

    public bool ConfirmWhenClosingPresentation
    {
        get => _confirmWhenClosingPresentation;
        set => Notifier.SetProperty(ref _confirmWhenClosingPresentation, value);
    }

    public bool IsHotkeyRequiredForScrolling
    {
        get => _isHotkeyRequiredForScrolling;
        set => Notifier.SetProperty(ref _isHotkeyRequiredForScrolling, value);
    }

    public float StatusBarTextFontSize
    {
        get => _statusBarTextFontSize;
        // Limited to the range 8 to 120.
        set => Notifier.SetProperty(ref _statusBarTextFontSize, value.Constrain(8f, 120f));
    }

    public bool IsStatusBarTextBold
    {
        get => _isStatusBarTextBold;
        set => Notifier.SetProperty(ref _isStatusBarTextBold, value);
    }

    public Color StatusBarTextColor
    {
        get => _statusBarTextColor;
        set => Notifier.SetProperty(ref _statusBarTextColor, value);
    }

    public float StatusBarTextOpacity
    {
        get => _statusBarTextOpacity;
        // Passed through ConstrainNonNegative with an argument of 1.
        set => Notifier.SetProperty(ref _statusBarTextOpacity, value.ConstrainNonNegative(1));
    }

    public bool StatusBarHideIdWhenPlaybackTimeShown
    {
        get => _statusBarShowID;
        set => Notifier.SetProperty(ref _statusBarShowID, value);
    }

    public bool StatusBarShowMilliseconds
    {
        get => _statusBarShowMilliseconds;
        set => Notifier.SetProperty(ref _statusBarShowMilliseconds, value);
    }

    public bool StatusBarShowAudiovisualName
    {
        get => _statusBarShowAudiovisualName;
        set => Notifier.SetProperty(ref _statusBarShowAudiovisualName, value);
    }

    public bool StatusBarShowDesignationSceneId
    {
        get => _statusBarShowDesignationId;
        set => Notifier.SetProperty(ref _statusBarShowDesignationId, value);
    }

    public int CaptureVerticalResolution
    {
        get => _captureVerticalResolution;
        // Limited to the range 0 to 8192. HandleCaptureVerticalResolutionDefaultClick resets it to
        // 1080.
        set => Notifier.SetProperty(ref _captureVerticalResolution, value.Constrain(0, 8192));
    }

    public Color RedactToolColor
    {
        get => _redactToolDefaultColor;
        set => Notifier.SetProperty(ref _redactToolDefaultColor, value);
    }

    public bool ShowErrors
    {
        get => _showErrors;
        set => Notifier.SetProperty(ref _showErrors, value);
    }

    #endregion

    #region Constructor

    public PresentationPreferencesViewModel(Func<IEditHotkeyViewModel> editHotkeyModelFactory, IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Presentation";
        _editHotkeyModelFactory = editHotkeyModelFactory;

        // Each DoubleClickToEraseMode appears exactly once. Reload and
        // HandleAnnotationsDefaultClick look entries up with Single, which throws if a mode is
        // missing or repeated.
        DoubleClickToEraseOptions.SetItems(ReadOnlyArray.AsReadOnlyArray(new[] {
            Option.Create("Always allow", DoubleClickToEraseMode.Always, false),
            Option.Create("Only when annotation tool is active", DoubleClickToEraseMode.WhenSameToolIsSelected, false),
            Option.Create("Never", DoubleClickToEraseMode.Never, false)}));

        // The list contains no entry for StatusBarPlaybackTimeMode.None. A None setting therefore
        // finds no match on load and falls back to LastOrDefault, which is "Remaining time".
        StatusBarPlaybackTimeOptions.SetItems(ReadOnlyArray.AsReadOnlyArray(new[] {
            Option.Create("Elapsed time", StatusBarPlaybackTimeMode.Elapsed, false),
            Option.Create("Remaining time", StatusBarPlaybackTimeMode.Remaining, false)}));

        // The order matters: when a loaded position has no match, the first entry, Top Left, is
        // used. SaveChangesInternal also writes TopLeft when nothing is selected.
        var statusBarPositionOptions = ReadOnlyArray.AsReadOnlyArray(new[] {
                Option.Create("Top Left", StatusBarPosition.TopLeft, false),
                Option.Create("Top Center", StatusBarPosition.TopCenter, false),
                Option.Create("Top Right", StatusBarPosition.TopRight, false),
                Option.Create("Bottom Left", StatusBarPosition.BottomLeft, false),
                Option.Create("Bottom Center", StatusBarPosition.BottomCenter, false),
                Option.Create("Bottom Right", StatusBarPosition.BottomRight, false)
            });

        StatusBarPositionPresets.SetItems(statusBarPositionOptions);

        // Top is first, so it is both the load fallback and the save fallback for the toolbar
        // position.
        var toolbarPositionOptions = ReadOnlyArray.AsReadOnlyArray(new[] {
                Option.Create("Top", Side.Top, false),
                Option.Create("Bottom", Side.Bottom, false),
            });

        ToolbarPositionPresets.SetItems(toolbarPositionOptions);

        this.SetViewSynchronizationEnabled(ColorPresets, true);
        this.SetViewSynchronizationEnabled(StatusBarPositionPresets, true);
        this.SetViewSynchronizationEnabled(ToolbarPositionPresets, true);
    }

    #endregion

    /// <summary>
    /// Resets the toolbar and status bar group from the defaults. It applies the same mapping as
    /// the matching part of Reload, but reads from defaults.Presentation. Nothing is persisted
    /// until SaveChanges.
    /// </summary>
    public async Task HandleToolbarAndStatusBarDefaultClick()
    {
        var appDefaults = await GetDefaults();
        var defaults = appDefaults.Presentation;

        ShowToolbarOnLaunch = defaults.PresentationToolbarSettings.IsVisible;
        ShowStatusBarOnLaunch = defaults.StatusBarSettings.IsVisible;
        // The checkbox is on for any mode other than None. The mode itself is chosen on the next
        // line.
        ShowPlaybackTimeInStatusBar = defaults.StatusBarSettings.ShowPlaybackTime != StatusBarPlaybackTimeMode.None;
        // If the default is None, no option matches and the mode falls back to the last option,
        // "Remaining time". The checkbox above stays off, so the fallback is not saved.
        StatusBarPlaybackTime = StatusBarPlaybackTimeOptions.FirstOrDefault(o => defaults.StatusBarSettings.ShowPlaybackTime == o?.Value)
            ?? StatusBarPlaybackTimeOptions.LastOrDefault();
        StatusBarTextFontSize = defaults.StatusBarSettings.TextStyle.Format.FontSize;
        // A missing predominant color shows as white.
        StatusBarTextColor = defaults.StatusBarSettings.TextStyle.PredominantColor ?? Colors.White;
        StatusBarTextOpacity = defaults.StatusBarSettings.TextStyle.Opacity;
        SelectedStatusBarPosition = StatusBarPositionPresets.FirstOrDefault(o => defaults.StatusBarSettings.Position == o?.Value) ?? StatusBarPositionPresets.FirstOrDefault();
        // Any weight above Normal counts as bold. On save, bold is written back as exactly
        // TextWeight.Bold, so other heavy weights become Bold.
        IsStatusBarTextBold = defaults.StatusBarSettings.TextStyle.Format.Weight > TextWeight.Normal;
        SelectedToolbarPosition = ToolbarPositionPresets.FirstOrDefault(o => defaults.PresentationToolbarSettings.Position == o?.Value) ?? ToolbarPositionPresets.FirstOrDefault();
        // The settings store "floating" and the pane shows "docked", so the value is inverted here
        // and again on save.
        IsToolbarDocked = !defaults.PresentationToolbarSettings.IsFloating;
        StatusBarHideIdWhenPlaybackTimeShown = defaults.StatusBarSettings.HideIdWhenPlaybackTimeShown;
        StatusBarShowMilliseconds = defaults.StatusBarSettings.ShowMillisecondsInPlaybackTime;
        StatusBarShowAudiovisualName = defaults.StatusBarSettings.ShowAudiovisualName;
        StatusBarShowDesignationSceneId = defaults.StatusBarSettings.ShowDesignationSceneId;
    }

    /// <summary>
    /// Resets the split-screen gap, the scrolling page gap and the scrolling hotkey requirement
    /// from the defaults. The gaps pass through their range limits.
    /// </summary>
    public async Task HandleMediaLayoutDefaultClick()
    {
        var appDefaults = await GetDefaults();
        var defaults = appDefaults.Presentation;

        SplitScreenGap = defaults.SplitScreenGap;
        ScrollingPageGap = defaults.ScrollingPageGap;
        IsHotkeyRequiredForScrolling = defaults.IsHotkeyRequiredForScrolling;
    }

    /// <summary>
    /// Resets nudge angle, double-click erase mode, color preset colors and hotkeys, and the redact
    /// color. The redact color is set to white rather than read from defaults.
    /// </summary>
    public async Task HandleAnnotationsDefaultClick()
    {
        var appDefaults = await GetDefaults();
        var defaults = appDefaults.Presentation;

        NudgeDegrees = defaults.NudgeDegrees;

        // Maps the pair of booleans to one mode: Use=false gives Never whatever the second flag
        // is, Use=true with tool required gives WhenSameToolIsSelected, and Use=true without it
        // gives Always.
        if (defaults.UseDoubleClickToEraseAnnotations)
        {
            if (defaults.IsToolRequiredToDoubleClickToErase)
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.WhenSameToolIsSelected);
            }
            else
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Always);
            }
        }
        else
        {
            DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Never);
        }

        // Cloned so the assignments below never change the defaults object's own array.
        var colors = (Color[])defaults.ColorPresets.Clone();

        // default hot key view models stored on to preferences model
        var colorModels = this.ViewModelContext.Hotkeys.Where(h => h.Command is IColorPresetCommandBase).ToReadOnly();

        // Pairs the j-th color preset hotkey with the j-th default color, so the order of Hotkeys
        // has to match the order of defaults.ColorPresets. Each command's default hotkey is copied
        // into the model's own hotkey object rather than assigned.
        for (int j = 0; j < colorModels.Count; j++)
        {
            colorModels[j].Color = colors[j];
            colorModels[j].Command.DefaultHotkey.CopyTo(colorModels[j].Hotkey);
        }

        // Resetting ColorPresets makes the view show the updated models.
        ColorPresets.SetItems(colorModels);
        RedactToolColor = Colors.White;
    }

    /// <summary>
    /// Opens the hotkey editor for one command and copies the result back only when the dialog
    /// returns Yes. Read-only hotkeys get a message instead of the editor.
    /// </summary>
    public async Task EditHotkey(CommandHotkeyViewModel hotkeyModel)
    {
        if (hotkeyModel.Command.IsHotkeyReadOnly)
        {
            await NavigationService.ShowMessageDialog("The hotkey for this command can't be changed.");
            return;
        }

        // Builds a map from every command to its current hotkey so the editor can see which
        // hotkeys are taken. ToDictionary throws if two entries in Hotkeys share the same command.
        var allCommands = this.ViewModelContext.Hotkeys.ToDictionary(k => k.Command, v => v.Hotkey);
        var editor = _editHotkeyModelFactory();
        editor.AllCommands = allCommands;
        editor.Command = hotkeyModel.Command;
        editor.Hotkey = hotkeyModel.Hotkey;

        var result = await editor.ShowDialog();
        if (result == DialogResult.Yes)
        {
            // Copied into the existing hotkey object, so views bound to that object see the
            // change. It is persisted later, in SaveChangesInternal.
            editor.Hotkey.CopyTo(hotkeyModel.Hotkey);
        }
    }

    /// <summary>
    /// Resets only the error-display and close-confirmation options. ShowErrors is the inverse of
    /// SuppressErrorsWhenPresenting.
    /// </summary>
    public async Task HandlePresentationDefaultClick()
    {
        var appDefaults = await GetDefaults();
        var defaults = appDefaults.Presentation;

        ShowErrors = !defaults.SuppressErrorsWhenPresenting;
        ConfirmWhenClosingPresentation = defaults.ConfirmWhenClosingPresentation;
    }

    public async Task HandleNudgeDegreesDefaultClick()
    {
        var appDefaults = await GetDefaults();
        var defaults = appDefaults.Presentation;

        NudgeDegrees = defaults.NudgeDegrees;
    }

    /// <summary>
    /// Sets the hex text only. The color is parsed and applied to the border stroke when saving.
    /// </summary>
    public void HandlePresentationBorderDefaultClick()
    {
        PresentationBorderColorHex = Constants.PresentationBorderColorDefault.Hex;
    }

    public void HandleSplitScreenGapDefaultClick()
    {
        SplitScreenGap = Constants.PresentationSplitScreenGapDefault;
    }

    public void HandleScrollingPageGapDefaultClick()
    {
        ScrollingPageGap = Constants.PresentationScrollingPageGapDefault;
    }

    public void HandlePresentationUndoHistoryDefaultClick()
    {
        PresentationUndoHistory = Constants.UndoLimitDefault;
    }

    /// <summary>
    /// Copies the stored settings into the pane's properties. Each assignment goes through its
    /// property setter, so the same range limits apply here. It also rebuilds the transition and
    /// color preset lists. reloadCaseSettings is not read.
    /// </summary>
    public override async Task Reload(bool reloadCaseSettings)
    {
        var settings = this.ViewModelContext.AppSettings.Presentation;
        var defaults = (await GetDefaults()).Presentation;

        ShowErrors = !settings.SuppressErrorsWhenPresenting;
        ConfirmWhenClosingPresentation = settings.ConfirmWhenClosingPresentation;

        ShowStatusBarOnLaunch = settings.StatusBarSettings.IsVisible;
        ShowToolbarOnLaunch = settings.PresentationToolbarSettings.IsVisible;

        ScrollingPageGap = settings.ScrollingPageGap;
        SplitScreenGap = settings.SplitScreenGap;
        NudgeDegrees = settings.NudgeDegrees;
        AutoPrefetchMedia = settings.AutoPrefetchMedia;
        IsPerDisplayScalingDisabled = !settings.IsPerDisplayDpiScalingEnabled;

        IsPresentationRenderCacheDisabled = !settings.IsRenderCacheEnabled;
        RenderQuality = settings.RenderQuality;
        MediaMaxPixelCount = settings.MediaMaxPixelCount;

        PresentationMaxVerticalResolution = settings.MaxVerticalResolution;

        ShowDebugOverlays = settings.ShowDebugOverlays;
        PresentationUndoHistory = settings.UndoLimit;

        // Null when the border has no stroke, brush or predominant color. Saving then leaves the
        // stored border untouched, because TryParse fails.
        PresentationBorderColorHex = settings.PresentationBorderStyle.Stroke?.Brush?.PredominantColor?.Hex;

        StatusBarTextFontSize = settings.StatusBarSettings.TextStyle.Format.FontSize;
        StatusBarTextColor = settings.StatusBarSettings.TextStyle.PredominantColor ?? Colors.White;
        StatusBarTextOpacity = settings.StatusBarSettings.TextStyle.Opacity;

        SelectedStatusBarPosition = StatusBarPositionPresets.FirstOrDefault(o => settings.StatusBarSettings.Position == o?.Value) ?? StatusBarPositionPresets.FirstOrDefault();
        IsStatusBarTextBold = settings.StatusBarSettings.TextStyle.Format.Weight > TextWeight.Normal;
        // The playback mode is set before the checkbox. A None setting leaves the mode at
        // "Remaining time" with the checkbox off.
        StatusBarPlaybackTime = StatusBarPlaybackTimeOptions.FirstOrDefault(o => settings.StatusBarSettings.ShowPlaybackTime == o?.Value)
            ?? StatusBarPlaybackTimeOptions.LastOrDefault();
        ShowPlaybackTimeInStatusBar = settings.StatusBarSettings.ShowPlaybackTime != StatusBarPlaybackTimeMode.None;

        SelectedToolbarPosition = ToolbarPositionPresets.FirstOrDefault(o => settings.PresentationToolbarSettings.Position == o?.Value) ?? ToolbarPositionPresets.FirstOrDefault();
        IsToolbarDocked = !settings.PresentationToolbarSettings.IsFloating;

        StatusBarHideIdWhenPlaybackTimeShown = settings.StatusBarSettings.HideIdWhenPlaybackTimeShown;
        StatusBarShowMilliseconds = settings.StatusBarSettings.ShowMillisecondsInPlaybackTime;
        StatusBarShowAudiovisualName = settings.StatusBarSettings.ShowAudiovisualName;
        StatusBarShowDesignationSceneId = settings.StatusBarSettings.ShowDesignationSceneId;

        IsHotkeyRequiredForScrolling = settings.IsHotkeyRequiredForScrolling;

        CaptureVerticalResolution = settings.CaptureVerticalResolution;

        if (settings.UseDoubleClickToEraseAnnotations)
        {
            if (settings.IsToolRequiredToDoubleClickToErase)
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.WhenSameToolIsSelected);
            }
            else
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Always);
            }
        }
        else
        {
            DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Never);
        }

        var transition = settings.Transition;
        // A copy of the configured options, so adding a "Custom" entry below does not change
        // settings.TransitionOptions.
        var transitionOptions = new List<Option<Transition>>(settings.TransitionOptions.WhereNotNull());

        if (transition != null)
        {
            // Matching uses IsEquivalent, not reference equality. A saved transition equal in
            // value to a built-in option therefore selects that option.
            var item = transitionOptions.FirstOrDefault(t => t.Value?.IsEquivalent(transition) == true);

            if (item == null)
            {
                // Unmatched transitions get a "Custom" option holding a clone. The option and the
                // settings object then do not share one instance, and transition is pointed at the
                // clone.
                item = new Option<Transition>("Custom", (Transition)transition.Clone(false));
                transitionOptions.Add(item);
                transition = item.Value;
            }

            // When settings.Transition is null, the previous selection is kept, and the getter's
            // fallback to the first option may apply.
            SelectedTransition = item;
        }

        // Set here as well because the SelectedTransition setter skips the duration when the
        // selection is unchanged. This way a reload always shows the saved duration.
        if (transition is TimedTransition timedTransition)
        {
            TransitionDurationSeconds = timedTransition.Duration.TotalSeconds;
        }

        // Replacing the list after selecting is fine because the selected option object is one of
        // the entries passed in.
        Transitions.SetItems(ReadOnlyArray.AsReadOnlyArray(transitionOptions));

        var colorModels = ReadOnlyArray.ToReadOnly(this.ViewModelContext.Hotkeys.Where(h => h.Command is IColorPresetCommandBase));

        // Emptied first so the view gets a full refresh, even when the new list holds the same
        // models.
        ColorPresets.Clear();
        ColorPresets.SetItems(colorModels);
        RedactToolColor = settings.ToolSettings.RedactSettings.FillColor;
    }

    /// <summary>
    /// There are no cross-field checks. Range limits are enforced by the property setters instead.
    /// </summary>
    public override bool Validate()
    {
        return true;
    }

    /// <summary>
    /// Writes into the live presentation settings. The same routine also serves IsDirty on a clone.
    /// </summary>
    public override Task SaveChanges()
    {
        var settings = this.ViewModelContext.AppSettings.Presentation;
        return SaveChangesInternal(settings);
    }

    /// <summary>
    /// Copies every pane value into the given settings object, reversing the inversions and
    /// mappings done in Reload. The custom hotkey part writes to
    /// ViewModelContext.AppSettings.UserInterface.CustomHotkeys, not to the passed object, so it
    /// takes effect whichever settings object is passed in.
    /// </summary>
    private async Task SaveChangesInternal(PresentationSettings settings)
    {
        var defaults = (await GetDefaults()).Presentation;

        settings.SuppressErrorsWhenPresenting = !ShowErrors;
        settings.ConfirmWhenClosingPresentation = ConfirmWhenClosingPresentation;

        settings.AutoPrefetchMedia = AutoPrefetchMedia;
        settings.SplitScreenGap = SplitScreenGap;
        settings.ScrollingPageGap = ScrollingPageGap;
        settings.NudgeDegrees = NudgeDegrees;
        settings.MediaMaxPixelCount = MediaMaxPixelCount;

        settings.MaxVerticalResolution = PresentationMaxVerticalResolution;
        settings.RenderQuality = RenderQuality;

        settings.IsPerDisplayDpiScalingEnabled = !IsPerDisplayScalingDisabled;
        settings.ShowDebugOverlays = ShowDebugOverlays;

        settings.PresentationToolbarSettings.IsVisible = ShowToolbarOnLaunch;
        settings.StatusBarSettings.IsVisible = ShowStatusBarOnLaunch;

        settings.UndoLimit = PresentationUndoHistory;

        settings.StatusBarSettings.TextStyle.Format.FontSize = StatusBarTextFontSize;
        settings.StatusBarSettings.TextStyle.PredominantColor = StatusBarTextColor;
        settings.StatusBarSettings.TextStyle.Opacity = StatusBarTextOpacity;
        // A null selection saves TopLeft, matching the first preset.
        settings.StatusBarSettings.Position = SelectedStatusBarPosition?.Value ?? StatusBarPosition.TopLeft;
        settings.StatusBarSettings.TextStyle.Format.Weight = this.IsStatusBarTextBold ? TextWeight.Bold : TextWeight.Normal;
        settings.PresentationToolbarSettings.Position = SelectedToolbarPosition?.Value ?? Side.Top;
        settings.PresentationToolbarSettings.IsFloating = !IsToolbarDocked;

        settings.StatusBarSettings.HideIdWhenPlaybackTimeShown = StatusBarHideIdWhenPlaybackTimeShown;
        settings.StatusBarSettings.ShowMillisecondsInPlaybackTime = StatusBarShowMilliseconds;
        settings.StatusBarSettings.ShowAudiovisualName = StatusBarShowAudiovisualName;
        settings.StatusBarSettings.ShowDesignationSceneId = StatusBarShowDesignationSceneId;

        settings.CaptureVerticalResolution = CaptureVerticalResolution;
        settings.IsHotkeyRequiredForScrolling = IsHotkeyRequiredForScrolling;

        // Example: checkbox on with "Elapsed time" selected saves Elapsed. Checkbox off saves None
        // whatever mode is selected.
        if (ShowPlaybackTimeInStatusBar)
        {
            settings.StatusBarSettings.ShowPlaybackTime = StatusBarPlaybackTime?.Value ?? StatusBarPlaybackTimeMode.None;
        }
        else
        {
            settings.StatusBarSettings.ShowPlaybackTime = StatusBarPlaybackTimeMode.None;
        }

        if (Color.TryParse(PresentationBorderColorHex, out var color))
        {
            // Uses the existing stroke if there is one, otherwise the default stroke, otherwise a
            // new 2-unit stroke. The chosen stroke is changed in place.
            var border = settings.PresentationBorderStyle.Stroke ?? defaults.PresentationBorderStyle.Stroke ?? new()
            {
                Thickness = 2f,
            };

            // make sure a brush is selected so we can contain a color
            if (border.Brush is not SolidColorBrush brush)
            {
                brush = new SolidColorBrush();
            }

            brush.PredominantColor = color;
            border.Brush = brush;
            settings.PresentationBorderStyle.Stroke = border;
        }

        // The reverse of the mapping in Reload. A null selection reaches the default branch: a
        // warning is logged and both flags keep their previous values.
        switch (DoubleClickToErase?.Value)
        {
            case DoubleClickToEraseMode.Never:
                settings.UseDoubleClickToEraseAnnotations = false;
                settings.IsToolRequiredToDoubleClickToErase = false;
                break;
            case DoubleClickToEraseMode.WhenSameToolIsSelected:
                settings.UseDoubleClickToEraseAnnotations = true;
                settings.IsToolRequiredToDoubleClickToErase = true;
                break;
            case DoubleClickToEraseMode.Always:
                settings.UseDoubleClickToEraseAnnotations = true;
                settings.IsToolRequiredToDoubleClickToErase = false;
                break;
            default:
                Log.Warning("Unhandled mode: " + DoubleClickToErase?.ToString(), LogAspect.Preferences_Save);
                break;
        }

        // Cloned so that setting the duration below does not change the Option's own transition
        // object, which may be shared with TransitionOptions.
        var transition = (Transition?)SelectedTransition?.Value?.Clone(false);
        if (transition is TimedTransition timedTransition)
        {
            timedTransition.Duration = TimeSpan.FromSeconds(TransitionDurationSeconds);
        }

        settings.Transition = transition;

        var modelsReadOnly = ColorPresets.ReadOnly;
        var settingsColors = settings.ColorPresets;
        // Assumes one color preset model per stored color. The loop bound also stops at the
        // shorter of the two lists.
        Guard.IsTrue(settingsColors.Length == modelsReadOnly.Count, "areCountsEqual");

        for (int i = 0; i < modelsReadOnly.Count && i < settingsColors.Length; i++)
        {
            settingsColors[i] = modelsReadOnly[i].Color;
            var command = modelsReadOnly[i].Command;
            var hotkey = modelsReadOnly[i].Hotkey;
            // A custom hotkey entry is kept only when it differs from the command's default.
            var isDifferentFromDefault = !command.DefaultHotkey.IsEquivalent(hotkey);

            // Every existing entry for this command is removed first, so saving twice never
            // duplicates entries. Resetting a hotkey to its default removes its override.
            this.ViewModelContext.AppSettings.UserInterface.CustomHotkeys.RemoveAll(c => c.Command == command.CommandName);

            if (isDifferentFromDefault)
            {
                var customHotkey = new CommandHotkey(command, hotkey);
                this.ViewModelContext.AppSettings.UserInterface.CustomHotkeys.Add(customHotkey);
            }
        }

        settings.ToolSettings.RedactSettings.FillColor = RedactToolColor;
    }

    /// <summary>
    /// First checks whether any color preset hotkey differs from its command's Hotkey. If none
    /// does, it runs SaveChangesInternal on a deep clone and reports dirty when the clone no longer
    /// matches the live settings.
    /// </summary>
    public override async Task<bool> IsDirty()
    {
        foreach (var columViewModel in ColorPresets)
        {
            if (!columViewModel.Hotkey.IsEquivalent(columViewModel.Command.Hotkey))
            {
                return true;
            }
        }

        var originalSettings = this.ViewModelContext.AppSettings.Presentation;
        // The clone keeps the live settings unchanged while the pane's values are written into the
        // copy for comparison.
        var currentSettings = originalSettings.Clone(true);

        await SaveChangesInternal(currentSettings);

        return !originalSettings.IsEquivalent(currentSettings);
    }

    public void HandleRenderQualityDefaultClick()
    {
        RenderQuality = Constants.PresentationRenderQualityDefault;
    }

    public void HandlePresentationMaxVerticalResolutionDefaultClick()
    {
        PresentationMaxVerticalResolution = Constants.CanvasMaxVerticalResolutionDefault;
    }

    public void HandleCaptureVerticalResolutionDefaultClick()
    {
        // Unlike the other reset handlers, this one uses a fixed value, 1080, rather than a
        // constant or a GetDefaults value.
        CaptureVerticalResolution = 1080;
    }

    public void HandleMediaMaxPixelCountDefaultClick()
    {
        MediaMaxPixelCount = Constants.MediaMaxPixelCountDefault;
    }
}
