/*
 * Holds editable copies of application settings for the general preferences pane as
 * change-notifying properties. Reload reads them from AppSettings, and SaveChangesInternal writes
 * them back. The constructor fills the fixed theme and journal-mode choices. Reload rebuilds the
 * release-track options each time, then selects the entries that match the stored values. The
 * default-click handlers copy values from GetDefaults into the properties without saving anything.
 * IsDirty runs SaveChangesInternal on a clone and compares the result with the live settings, so
 * every value SaveChangesInternal writes takes part in the dirty check.
 */
using OblaRo.Threading;
namespace OblaRo.ViewModels.Preferences
{
    using OblaRo.Collections;
    using OblaRo.Drawing;
    using OblaRo.Extensions;
    using OblaRo.Services;
    using OblaRo.Settings;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;


    /// <summary>
    /// A view-model for the General preferences pane.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IGeneralPreferencesViewModel))]
    public sealed partial class GeneralPreferencesViewModel : PreferencesPaneViewModelBase, IGeneralPreferencesViewModel
    {
        ItemViewModel<string>? _selectedTheme;
        string? _hardwareAccelerationStatus;
        bool _isHardwareAccelerationDisabled;
        float _uiScale;
        /// <summary>
        /// Raw interval text in minutes; Validate checks it only while IsDatabaseBackupEnabled is
        /// true.
        /// </summary>
        string? _databaseBackupIntervalsMinutes;
        bool _isDatabaseBackupEnabled;
        bool _checkForUpdates;
        bool _resetUIHardwareAccelerationOnAppFocus;
        Option<DatabaseJournalMode>? _dbJournalMode;
        bool _isWorkspaceToolbarVisible;
        bool _isFullKeyboardNavigationEnabled;
        bool _reduceBackgroundIndicatorIntensity;
        /// <summary>
        /// Polling interval in seconds, where -1 stands for TimeSpan.MaxValue in the stored
        /// settings.
        /// </summary>
        double _databasePollingInterval;
        bool _isDbAutoOptimizeOnOpen;
        /// <summary>
        /// Feature flags kept as one space-separated string: Reload joins the stored list, and
        /// SaveChangesInternal splits it back.
        /// </summary>
        string? _featureFlags;
        /// <summary>
        /// Free text for the release track; in ReleaseTrack a non-null _selectedReleaseTrack takes
        /// precedence over it.
        /// </summary>
        string? _selectedReleaseTrackText;
        Option<string>? _selectedReleaseTrack;


        /// <summary>
        /// Initializes a new instance of the <see cref="GeneralPreferencesViewModel"/> class.
        /// </summary>
        /// <param name="themeManager"></param>
        /// <param name="system"></param>
        /// <param name="viewModelContext"></param>
        public GeneralPreferencesViewModel (IThemeManager themeManager, ISystemInfo system, IPreferencesViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = "General";

            ThemeManager = themeManager;
            System = system;

            // Reload later selects the entry whose Item equals ThemeManager.CurrentTheme.
            Themes.AddRange(new[] {
                new ItemViewModel<string> (Properties.Resources.Theme_DarkGray_ClassName, Properties.Resources.Theme_DarkGray, ViewModelContext),
                new ItemViewModel<string> (Properties.Resources.Theme_LightGray_ClassName, Properties.Resources.Theme_LightGray, ViewModelContext),
            }.ToReadOnly());

            DbJournalModes.SetItems(new[] {
                Option.Create(DatabaseJournalMode.Persist),
                Option.Create(DatabaseJournalMode.Truncate),
                Option.Create(DatabaseJournalMode.Delete),
            }.AsReadOnlyArray());

            // Persist, the first entry, is the starting selection until Reload finds the stored
            // journal mode.
            DbJournalMode = DbJournalModes.First();
        }


        /// <summary>
        /// Handles the clicking of a default button for the database polling (change check) interval.
        /// </summary>
        public async Task HandleDatabasePollingDefaultClick ()
        {
            // Like the other default handlers, this only assigns the view-model property; the
            // settings change only when SaveChanges runs.
            var defaults = await GetDefaults();
            DatabasePollingInterval = defaults.Database.ChangePollingInterval.TotalSeconds;
        }


        /// <summary>
        /// Handles the clicking of a default button for the general pane.
        /// </summary>
        public async Task HandleGeneralDefaultClick ()
        {
            CheckForUpdates = (await GetDefaults()).Updater.CheckForUpdatesAtLaunch;
        }


        /// <summary>
        /// Handles the clicking of a default button for the user-interface pane.
        /// </summary>
        public async Task HandleUserInterfaceDefaultClick ()
        {
            var defaults = await GetDefaults();

            // UIScale comes from UserInterface and the indicator setting from Presentation, the
            // same sections SaveChangesInternal writes them to.
            UIScale = defaults.UserInterface.UIScale;
            ReduceBackgroundIndicatorIntensity = defaults.Presentation.ReduceBackgroundIndicatorIntensity;
        }


        /// <summary>
        /// Handles the clicking of a default button for the accessibility pane.
        /// </summary>
        public async Task HandleAccesibilityDefaultClick ()
        {
            IsFullKeyboardNavigationEnabled = (await GetDefaults()).UserInterface.IsFullKeyboardNavigationEnabled;
        }


        /// <summary>
        /// Handles the release channel default click.
        /// </summary>
        public async Task HandleReleaseChannelDefaultClick ()
        {
            var defaults = await GetDefaults();
            var selectedTrackText = defaults.Updater.ReleaseTrack;

            // Matches the default value ignoring case, so "BETA" finds the "beta" option, and an
            // unknown default falls back to the first option. ReleaseTracks is empty until Reload
            // fills it, so before that selectedTrack is null and nothing changes.
            var selectedTrack = ReleaseTracks.FirstOrDefault(t => t.Value.Equals(selectedTrackText, StringComparison.OrdinalIgnoreCase))
                ?? ReleaseTracks.FirstOrDefault();

            if (selectedTrack != null)
            {
                // The option is set before the text, and the name "Stable" matches the value
                // "stable" ignoring case, so the text setter keeps this selection rather than
                // clearing it.
                SelectedReleaseTrack = selectedTrack;
                SelectedReleaseTrackText = selectedTrack.Name;
            }
        }


        /// <summary>
        /// Handles the UI scale default click.
        /// </summary>
        public void HandleUIScaleDefaultClick()
        {
            // Uses the constant rather than GetDefaults, so no await is needed.
            UIScale = Constants.UIScaleDefault;
        }


        /// <summary>
        /// Reloads settings from AppSettings.
        /// </summary>
        /// <param name="reloadCaseSettings">Whether to reload case-level settings.</param>
        public override Task Reload (bool reloadCaseSettings)
        {
            // Every assignment runs inside the delegate given to TaskHelper.InvokeAndReturnAsTask,
            // and callers await the task it returns.
            return TaskHelper.InvokeAndReturnAsTask(() =>
            {
                var settings = AppSettings;

                IsHardwareAccelerationDisabled = settings.UserInterface.IsHardwareAccelerationDisabled;
                ResetUIHardwareAccelerationOnAppFocus = settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus;

                // Compares the stored journal mode with each option's value; a mode other than
                // Persist, Truncate or Delete selects Persist, the first option.
                DbJournalMode = DbJournalModes.FirstOrDefault(o => o?.Value == settings.Database.JournalMode)
                    ?? DbJournalModes.FirstOrDefault();

                IsWorkspaceToolbarVisible = settings.UserInterface.IsWorkspaceToolbarVisible;
                ReduceBackgroundIndicatorIntensity = AppSettings.Presentation.ReduceBackgroundIndicatorIntensity;
                IsFullKeyboardNavigationEnabled = settings.UserInterface.IsFullKeyboardNavigationEnabled;
                // TimeSpan.MaxValue is shown as -1, the sentinel that SaveChangesInternal turns
                // back into MaxValue; other intervals become seconds, so 2.5 minutes gives 150.
                // The float cast narrows the value before it is stored as a double.
                DatabasePollingInterval = settings.Database.ChangePollingInterval == TimeSpan.MaxValue ? -1 : (float)settings.Database.ChangePollingInterval.TotalSeconds;
                IsDbAutoOptimizeOnOpen = settings.Database.AutoOptimizeOnOpen;
                // Stored flags are shown space-separated, so ["a", "b"] becomes "a b".
                FeatureFlags = settings.General.FeatureFlags.Join(" ");

                // Asks ISystemInfo for a fresh GPU status on every reload rather than reusing an
                // earlier reading.
                RefreshHardwareAccelerationStatus();

                // The list is rebuilt on every reload, so a custom track added by an earlier
                // reload does not stay behind.
                var releaseTracks = new List<Option<string>>
                {
                    Option.Create ("Stable", "stable"),
                    Option.Create ("Beta", "beta"),
                };

                var selectedTrackText = settings.Updater.ReleaseTrack;
                var selectedTrack = releaseTracks.FirstOrDefault(t => t.Value.Equals(selectedTrackText, StringComparison.OrdinalIgnoreCase));

                // A stored track that is neither stable nor beta, such as "nightly", is added as
                // its own option so the selection can show it.
                if (selectedTrack == null)
                {
                    selectedTrack = Option.Create(selectedTrackText);
                    releaseTracks.Add(selectedTrack);
                }

                ReleaseTracks.SetItems(releaseTracks.AsReadOnlyArray());

                SelectedReleaseTrack = selectedTrack;
                SelectedReleaseTrackText = selectedTrack.Name;

                UIScale = settings.UserInterface.UIScale;
                CheckForUpdates = settings.Updater.CheckForUpdatesAtLaunch;
                // The text is then replaced by the raw stored value; for "stable" or "beta" the
                // text setter finds a matching Value and keeps SelectedReleaseTrack.
                SelectedReleaseTrackText = settings.Updater.ReleaseTrack;

                // If the current theme is not a string, SelectedTheme keeps its previous value; if
                // it is a string that matches no Item, SelectedTheme becomes null and every theme
                // is deselected.
                if (ThemeManager.CurrentTheme is string theme)
                {
                    SelectedTheme = Themes.FirstOrDefault(t => t.Item == theme);
                }
            });
        }


        /// <summary>
        /// Validates the state of the view-model, displaying error messages as necessary.
        /// </summary>
        public override bool Validate ()
        {
            // Database backup intervals
            if (IsDatabaseBackupEnabled)
            {
                // A null interval string counts as an empty list, and All over an empty list is
                // true, so blank text passes validation.
                var intervals = DatabaseBackupIntervalsMinutes?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
                // Each token must parse as a float with invariant culture and NumberStyles.Any, so
                // "1.5" passes, while a single token such as "ten" fails the whole pane.
                if (!intervals.All(i => float.TryParse(i, NumberStyles.Any, CultureInfo.InvariantCulture, out _)))
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Saves changes made to the view-model.
        /// </summary>
        public override Task SaveChanges ()
        {
            // Writes straight into the live AppSettings, which is also the case in which
            // SaveChangesInternal updates Globals.
            return SaveChangesInternal (AppSettings);
        }


        /// <summary>
        /// Applies every editable property to the given settings object. IsDirty passes a clone, so
        /// apart from the guarded Globals block this method must write only into settings.
        /// </summary>
        private Task SaveChangesInternal (IAppSettings settings)
        {
            // A negative interval, which the setter limits to -1, is stored as TimeSpan.MaxValue;
            // any other value maps directly, so 45 becomes 45 seconds.
            settings.Database.ChangePollingInterval = DatabasePollingInterval < 0 ? TimeSpan.MaxValue : TimeSpan.FromSeconds(DatabasePollingInterval);
            settings.Updater.CheckForUpdatesAtLaunch = CheckForUpdates;
            settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus = ResetUIHardwareAccelerationOnAppFocus;
            settings.UserInterface.IsHardwareAccelerationDisabled = IsHardwareAccelerationDisabled;
            // The scale and keyboard-navigation values below are also applied to Globals at once
            // when the live settings are being written.
            settings.UserInterface.UIScale = UIScale;
            if (ReferenceEquals(settings, AppSettings))
            {
                Globals.UIScale = UIScale;
                Globals.IsFullKeyboardNavigationEnabled = IsFullKeyboardNavigationEnabled;
            }
            // ReleaseTrack takes the selected option first, then the free text, then
            // Constants.ReleaseTrackDefault.
            settings.Updater.ReleaseTrack = ReleaseTrack;
            // When no journal option is selected, the stored mode is kept.
            settings.Database.JournalMode = DbJournalMode?.Value ?? settings.Database.JournalMode;
            settings.UserInterface.IsWorkspaceToolbarVisible = IsWorkspaceToolbarVisible;
            settings.UserInterface.IsFullKeyboardNavigationEnabled = IsFullKeyboardNavigationEnabled;

            settings.Presentation.ToolSettings.Tool = CanvasTool.None;
            settings.Presentation.ReduceBackgroundIndicatorIntensity = ReduceBackgroundIndicatorIntensity;

            settings.Database.AutoOptimizeOnOpen = IsDbAutoOptimizeOnOpen;

            // Each character other than a letter, digit, underscore, dot, plus or minus becomes a
            // space, and empty pieces are then dropped, so "a,b  c!" becomes ["a", "b", "c"].
            var featureFlags = FeatureFlagRegex.Replace(FeatureFlags ?? string.Empty, " ");
            settings.General.FeatureFlags = featureFlags.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).AsReadOnlyArray();

            _ = SelectedTheme;

            // Every write above is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports whether saving would change anything, by applying the pane's values to a copy
        /// and comparing it with the original.
        /// </summary>
        public override async Task<bool> IsDirty()
        {
            var originalSettings = ViewModelContext.AppSettings;
            var currentSettings = originalSettings.Clone(true);

            // This runs the same writes as SaveChangesInternal on the clone, so the Globals
            // assignments there are skipped.
            await SaveChangesInternal(currentSettings);

            // Any difference that IsEquivalent finds between the live settings and the edited
            // clone marks the pane as dirty.
            var hasChanges = !originalSettings.IsEquivalent(currentSettings);

            return hasChanges;
        }


        private void RefreshHardwareAccelerationStatus()
        {
            // The refresh comes before GpuAccelerationStatus is read, so the text reflects the
            // current state.
            System.RefreshGpuAccelerationStatus();

            // A status value that no case lists leaves HardwareAccelerationStatus holding its
            // earlier text.
            switch (System.GpuAccelerationStatus)
            {
                case GpuAccelerationStatus.Unknown:
                    HardwareAccelerationStatus = "Hardware acceleration status is unknown.";
                    break;
                case GpuAccelerationStatus.NotSupported:
                    HardwareAccelerationStatus = "Hardware acceleration is not supported.";
                    break;
                case GpuAccelerationStatus.SupportedAndPartiallyEnabled:
                    HardwareAccelerationStatus = "Hardware acceleration is enabled and partially in use.";
                    break;
                case GpuAccelerationStatus.SupportedAndFullyEnabled:
                    HardwareAccelerationStatus = "Hardware acceleration is enabled and in use.";
                    break;
                case GpuAccelerationStatus.SupportedButDisabled:
                    HardwareAccelerationStatus = "Hardware acceleration is disabled.";
                    break;
            }
        }


        /// <summary>
        /// Gets or sets the database backup intervals minutes.
        /// </summary>
        public string? DatabaseBackupIntervalsMinutes
        {
            get => _databaseBackupIntervalsMinutes;
            set
            {
                // OnPropertyChanged is raised only when SetProperty returns true, which is the
                // same pattern the other explicit setters follow.
                if (Notifier.SetProperty(ref _databaseBackupIntervalsMinutes, value, out _, true, nameof(DatabaseBackupIntervalsMinutes)))
                    OnPropertyChanged(nameof(DatabaseBackupIntervalsMinutes));
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether database backups are enabled.
        /// </summary>
        public bool IsDatabaseBackupEnabled
        {
            get => _isDatabaseBackupEnabled;
            set
            {
                if (Notifier.SetProperty(ref _isDatabaseBackupEnabled, value, out _, true, nameof(IsDatabaseBackupEnabled)))
                    OnPropertyChanged(nameof(IsDatabaseBackupEnabled));
            }
        }


        /// <summary>
        /// Gets or sets the UI scale value.
        /// </summary>
        public float UIScale
        {
            get => _uiScale;
            set
            {
                if (Notifier.SetProperty(ref _uiScale, value, out _, true, nameof(UIScale)))
                    OnPropertyChanged(nameof(UIScale));
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the workspace toolbar is visible.
        /// </summary>
        public bool IsWorkspaceToolbarVisible
        {
            get => _isWorkspaceToolbarVisible;
            set => Notifier.SetProperty(ref _isWorkspaceToolbarVisible, value, nameof(IsWorkspaceToolbarVisible));
        }


        /// <summary>
        /// Gets or sets a description of the hardware acceleration status.
        /// </summary>
        public string? HardwareAccelerationStatus
        {
            get => _hardwareAccelerationStatus;
            set => Notifier.SetProperty(ref _hardwareAccelerationStatus, value, nameof(HardwareAccelerationStatus));
        }


        /// <summary>
        /// Gets or sets the selected theme.
        /// </summary>
        public ItemViewModel<string>? SelectedTheme
        {
            get => _selectedTheme;
            set
            {
                if (Notifier.SetProperty(ref _selectedTheme, value, out _, true, nameof(SelectedTheme)))
                {
                    // Marks the item equal to value as selected and clears the rest; a null value,
                    // or one not in Themes, leaves none selected.
                    foreach (var theme in Themes)
                        theme.IsSelected = theme == value;

                    OnPropertyChanged(nameof(SelectedTheme));
                }
            }
        }


        /// <summary>
        /// Gets a collection of available themes.
        /// </summary>
        public ObservableList<ItemViewModel<string>> Themes { get; } = [];


        /// <summary>
        /// Gets or sets a value indicating whether hardware acceleration is disabled in the UI.
        /// </summary>
        public bool IsHardwareAccelerationDisabled
        {
            get => _isHardwareAccelerationDisabled;
            set => Notifier.SetProperty(ref _isHardwareAccelerationDisabled, value, nameof(IsHardwareAccelerationDisabled));
        }


        /// <summary>
        /// Gets or sets a value indicating whether to reset UI hardware acceleration on app focus.
        /// </summary>
        public bool ResetUIHardwareAccelerationOnAppFocus
        {
            get => _resetUIHardwareAccelerationOnAppFocus;
            set => Notifier.SetProperty(ref _resetUIHardwareAccelerationOnAppFocus, value, nameof(ResetUIHardwareAccelerationOnAppFocus));
        }


        /// <summary>
        /// Gets or sets a value indicating whether to reduce the background indicator intensity.
        /// </summary>
        public bool ReduceBackgroundIndicatorIntensity
        {
            get => _reduceBackgroundIndicatorIntensity;
            set => Notifier.SetProperty(ref _reduceBackgroundIndicatorIntensity, value, nameof(ReduceBackgroundIndicatorIntensity));
        }


        /// <summary>
        /// Gets or sets a value indicating whether to check for updates.
        /// </summary>
        public bool CheckForUpdates
        {
            get => _checkForUpdates;
            set => Notifier.SetProperty(ref _checkForUpdates, value, nameof(CheckForUpdates));
        }


        public double DatabasePollingInterval
        {
            get => _databasePollingInterval;
            // Bounds the value through Constrain to between -1 and 86,400 (60 × 60 × 24 seconds);
            // -1 is the sentinel that Reload and SaveChangesInternal exchange with
            // TimeSpan.MaxValue.
            set => Notifier.SetProperty(ref _databasePollingInterval, value.Constrain(-1, 60 * 60 * 24), nameof(DatabasePollingInterval));
        }


        /// <summary>
        /// Filled once in the constructor with three journal modes.
        /// </summary>
        public Options<DatabaseJournalMode> DbJournalModes { get; } = [];


        /// <summary>
        /// Gets or sets the selected file-journal mode.
        /// </summary>
        public Option<DatabaseJournalMode>? DbJournalMode
        {
            get => _dbJournalMode;
            set => Notifier.SetProperty(ref _dbJournalMode, value, nameof(DbJournalMode));
        }

        /// <summary>
        /// Read only by Reload, to match the current theme.
        /// </summary>
        private IThemeManager ThemeManager { get; }
        /// <summary>
        /// Used by RefreshHardwareAccelerationStatus to refresh and then read the GPU status.
        /// </summary>
        private ISystemInfo System { get; }


        public bool IsFullKeyboardNavigationEnabled
        {
            get => _isFullKeyboardNavigationEnabled;
            set => Notifier.SetProperty(ref _isFullKeyboardNavigationEnabled, value, nameof(IsFullKeyboardNavigationEnabled));
        }


        public bool IsDbAutoOptimizeOnOpen
        {
            get => _isDbAutoOptimizeOnOpen;
            set => Notifier.SetProperty(ref _isDbAutoOptimizeOnOpen, value, nameof(IsDbAutoOptimizeOnOpen));
        }


        public string? FeatureFlags
        {
            get => _featureFlags;
            set => Notifier.SetProperty(ref _featureFlags, value, nameof(FeatureFlags));
        }

        /// <summary>
        /// Replaced as a whole by each Reload and empty before the first one.
        /// </summary>
        public Options<string> ReleaseTracks { get; } = new Options<string>();

        public Option<string>? SelectedReleaseTrack
        {
            get => _selectedReleaseTrack;
            set
            {
                if (Notifier.SetProperty(ref _selectedReleaseTrack, value, out _, true, nameof(SelectedReleaseTrack)))
                {
                    // ReleaseTrack is derived from this option, so bindings to it are told to
                    // refresh as well.
                    OnPropertyChanged(nameof(ReleaseTrack));
                    OnPropertyChanged(nameof(SelectedReleaseTrack));
                }
            }
        }

        public string? SelectedReleaseTrackText
        {
            get => _selectedReleaseTrackText;
            set
            {
                if (Notifier.SetProperty(ref _selectedReleaseTrackText, value, out _, true, nameof(SelectedReleaseTrackText)))
                {
                    // Text that matches no option's Value, ignoring case, clears the selected
                    // option so that ReleaseTrack uses the text, such as "nightly". Matching text
                    // leaves the current option as it is rather than switching to the match.
                    if (ReleaseTracks.FirstOrDefault(t => t.Value.Equals(value, StringComparison.OrdinalIgnoreCase)) == null)
                        SelectedReleaseTrack = null;

                    OnPropertyChanged(nameof(ReleaseTrack));
                    OnPropertyChanged(nameof(SelectedReleaseTrackText));
                }
            }
        }

        public string ReleaseTrack
        {
            get
            {
                // With no option selected and text "  ", the whitespace check replaces it with
                // Constants.ReleaseTrackDefault.
                var track = SelectedReleaseTrack?.Value ?? SelectedReleaseTrackText;
                if (string.IsNullOrWhiteSpace(track))
                    track = Constants.ReleaseTrackDefault;
                return track;
            }
        }

        //static
        public static readonly Regex FeatureFlagRegex = CreateFeatureFlagRegex();

        /// <summary>
        /// The negated character class matches every character that is not allowed in a flag, and
        /// SaveChangesInternal replaces each such character with a space; the static field builds
        /// the regex once.
        /// </summary>
        private static Regex CreateFeatureFlagRegex() => new(@"[^a-zA-Z0-9_\.+\-]");
    }
}
