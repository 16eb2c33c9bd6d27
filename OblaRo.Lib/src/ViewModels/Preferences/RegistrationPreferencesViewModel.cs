/*
 * Backs the "Files" preferences pane, which edits three media file extension lists and two general
 * paths. The extension lists are edited as space-joined strings and split back into arrays when
 * written. Reload fills all five fields from the live app settings, and the Default handlers fill
 * them from GetDefaults. SaveChanges and IsDirty share SaveChangesInternal. Saving writes into the
 * live settings, while IsDirty writes into a clone and compares it with the stored values, so the
 * comparison sees exactly what a save would store.
 */
using System.IO;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// The view model used to interact with the registration preferences pane.
    /// </summary>
    [ ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IRegistrationPreferencesViewModel ) ) ]
    public sealed class RegistrationPreferencesViewModel : PreferencesPaneViewModelBase, IRegistrationPreferencesViewModel
    {
        #region Private Members

        /// <summary>
        /// These backing fields hold the text shown in the pane. The extension fields keep
        /// space-separated strings, not arrays.
        /// </summary>
        private string _videoFileExtensions;
        private string _audioFileExtensions;
        private string _imageFileExtensions;
        private string _tempFolderPath;
        private string _settingsFilePath;

        #endregion

        #region Constructors

        public RegistrationPreferencesViewModel( IPreferencesViewModelContext viewModelContext )
            : base( viewModelContext )
        {
            this.DisplayName = "Files";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Restores the <see cref="RegistrationSettings.ImageFileExtensions"/>,
        /// <see cref="RegistrationSettings.VideoFileExtensions"/>, and
        /// <see cref="RegistrationSettings.AudioFileExtensions"/> values to defaults.
        /// </summary>
        public async Task HandleFileExtensionsDefaultClick()
        {
            // Defaults are fetched again on each click and joined with single spaces, the same
            // form Reload produces. For example, ["a", "b"] becomes "a b".
            var defaults = ( await this.GetDefaults() ).MediaRegistration;
            this.ImageFileExtensions = defaults.ImageFileExtensions.Join( " " );
            this.VideoFileExtensions = defaults.VideoFileExtensions.Join( " " );
            this.AudioFileExtensions = defaults.AudioFileExtensions.Join( " " );
        }

        /// <summary>
        /// Restores the <see cref="GeneralSettings.TempFolderPath"/> value to the default.
        /// </summary>
        public async Task HandleTempFolderDefaultClick()
        {
            // Only the temp folder is reset; the extension lists and settings file path keep their
            // current edits.
            this.TempFolderPath = ( await this.GetDefaults() ).General.TempFolderPath;
        }

        /// <summary>
        /// Restores the <see cref="GeneralSettings.SettingsFilePath"/> value to the default.
        /// </summary>
        public async Task HandleSettingsFilePathDefaultClick()
        {
            // Only the settings file path is reset. If its directory later proves invalid, a save
            // stores null instead.
            this.SettingsFilePath = ( await this.GetDefaults() ).General.SettingsFilePath;
        }

        /// <inheritdoc />
        public override Task Reload( bool reloadCaseSettings )
        {
            // Every field is overwritten from the live app settings, so any unsaved edits in the
            // pane are discarded.
            return TaskHelper.InvokeAndReturnAsTask( () =>
            {
                var s = this.ViewModelContext.AppSettings.MediaRegistration;
                this.ImageFileExtensions = s.ImageFileExtensions.Join( " " );
                this.VideoFileExtensions = s.VideoFileExtensions.Join( " " );
                this.AudioFileExtensions = s.AudioFileExtensions.Join( " " );

                var general = this.ViewModelContext.AppSettings.General;
                this.TempFolderPath = general.TempFolderPath;
                this.SettingsFilePath = general.SettingsFilePath;
            } );
        }

        /// <inheritdoc />
        public override bool Validate()
        {
            // A null field becomes an empty array here, so it fails the check below.
            var imageExtensions = this.ImageFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
            var videoExtensions = this.VideoFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
            var audioExtensions = this.AudioFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;

            // Validation passes only if each of the three lists has at least one entry after
            // SplitAndStrip. Neither path is checked here.
            if( videoExtensions?.Count == 0 || audioExtensions?.Count == 0 ||
                    imageExtensions?.Count == 0 )
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override Task SaveChanges()
        {
            // The edited values are written into the live app settings through the same routine
            // IsDirty runs on a clone.
            return this.SaveChangesInternal( this.ViewModelContext.AppSettings );
        }

        /// <inheritdoc />
        public override async Task <bool> IsDirty()
        {
            // The originals are read before the clone is written, and the registration settings
            // object is compared below through IsEquivalent.
            var originalRegistrationSettings = this.AppSettings.MediaRegistration;
            var originalTempPath = this.AppSettings.General.TempFolderPath;
            var originalPreferencesFilePath = this.AppSettings.General.SettingsFilePath;

            // Writing into a clone lets SaveChangesInternal run without touching the live
            // settings.
            var currentAppSettings = this.ViewModelContext.AppSettings.Clone( true );
            await this.SaveChangesInternal( currentAppSettings );

            var registrationSettingsChanged = !originalRegistrationSettings.IsEquivalent( currentAppSettings.MediaRegistration );
            // Paths are compared ordinally and ignoring case, so a change only in letter case,
            // such as "C:\Temp" to "c:\temp", is not reported as a change.
            var tempPathChanged = !string.Equals( originalTempPath, currentAppSettings.General.TempFolderPath, System.StringComparison.OrdinalIgnoreCase );
            var settingsFileChanged = !string.Equals( originalPreferencesFilePath, currentAppSettings.General.SettingsFilePath, System.StringComparison.OrdinalIgnoreCase );

            return registrationSettingsChanged || tempPathChanged || settingsFileChanged;
        }

        private Task SaveChangesInternal( IAppSettings settings )
        {
            // A null field stores an empty array rather than null, and the array order follows the
            // user's text.
            settings.MediaRegistration.VideoFileExtensions = this.VideoFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
            settings.MediaRegistration.AudioFileExtensions = this.AudioFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
            settings.MediaRegistration.ImageFileExtensions = this.ImageFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
            // The temp folder path is stored as typed, with no check on its directory.
            settings.General.TempFolderPath = this.TempFolderPath;

            // The settings file path is kept only if FileManager accepts its directory as valid or
            // creatable. Otherwise null is stored, and IsDirty compares that null like any other
            // value.
            if( this.ViewModelContext.FileManager.IsFolderValidOrCreateable( Path.GetDirectoryName( this.SettingsFilePath ) ) )
            {
                settings.General.SettingsFilePath = this.SettingsFilePath;
            }
            else
            {
                settings.General.SettingsFilePath = null;
            }

            // All writes happen synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a list of supported image file extensions.
        /// </summary>
        public string ImageFileExtensions
        {
            get => this._imageFileExtensions;
            set => this.Notifier.SetProperty( ref this._imageFileExtensions, value );
        }

        /// <summary>
        /// Gets or sets a list of supported audio file extensions.
        /// </summary>
        public string AudioFileExtensions
        {
            get => this._audioFileExtensions;
            set => this.Notifier.SetProperty( ref this._audioFileExtensions, value );
        }

        /// <summary>
        /// Gets or sets a list of supported video file extensions.
        /// </summary>
        public string VideoFileExtensions
        {
            get => this._videoFileExtensions;
            set => this.Notifier.SetProperty( ref this._videoFileExtensions, value );
        }

        /// <summary>
        /// Gets or sets the path for temporary files.
        /// </summary>
        public string TempFolderPath
        {
            get => this._tempFolderPath;
            set
            {
                // SetProperty returns false when the value is unchanged, and then no further
                // notifications are raised.
                if( !this.Notifier.SetProperty( ref this._tempFolderPath, value, out var oldValue, true ) )
                {
                    return;
                }
                // HasTempFolderPath is derived from this path, so it must be announced whenever
                // the path changes.
                this.OnPropertyChanged( nameof( this.HasTempFolderPath ) );
                this.OnPropertyChanged( nameof( this.TempFolderPath ) );
            }
        }

        /// <summary>
        /// Gets or sets the path for the local settings file.
        /// </summary>
        public string SettingsFilePath
        {
            get => this._settingsFilePath;
            set
            {
                // This follows the same pattern as TempFolderPath: stop when the value is
                // unchanged, otherwise announce the derived HasSettingsFilePath as well.
                if( !this.Notifier.SetProperty( ref this._settingsFilePath, value, out var oldValue, true ) )
                {
                    return;
                }
                this.OnPropertyChanged( nameof( this.HasSettingsFilePath ) );
                this.OnPropertyChanged( nameof( this.SettingsFilePath ) );
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not <see cref="RegistrationPreferencesViewModel.TempFolderPath"/>
        /// contains a value.
        /// </summary>
        public bool HasTempFolderPath => !string.IsNullOrWhiteSpace( this.TempFolderPath );

        /// <summary>
        /// Gets a flag indicating whether or not <see cref="RegistrationPreferencesViewModel.SettingsFilePath"/>
        /// contains a value.
        /// </summary>
        public bool HasSettingsFilePath => !string.IsNullOrWhiteSpace( this.SettingsFilePath );

        /// <summary>
        /// Gets the default value for <see cref="RegistrationPreferencesViewModel.TempFolderPath"/>
        /// </summary>
        public string DefaultTempFolderPath => Path.GetTempPath();

        /// <summary>
        /// Gets the default value for <see cref="RegistrationPreferencesViewModel.SettingsFilePath"/>
        /// </summary>
        public string DefaultSettingsFilePath => OblaRoContext.Paths.LocalSettings;

        #endregion
    }
}
