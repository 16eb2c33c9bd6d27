/*
 * Converts the application's settings to and from an XML document whose root element is
 * OblaRoSettings. The constructor that takes settings reads the sections of an IAppSettings into
 * per-section DTOs and wraps top-level values in ValueDto or StringDto holders. CopyTo reverses
 * this, writing into an existing IAppSettings. It first applies top-level values, each only when
 * the DTO actually holds one, so absent or blank entries leave the destination's current values in
 * place. It then hands each section DTO its matching destination section, but only when the stored
 * Version is present and at least MinVersion.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Dto
{
    [XmlRoot("OblaRoSettings")]
    public class AppSettingsDto : RootDto<IAppSettings>
    {
        /// <summary>
        /// Passed to the base constructor by both constructors.
        /// </summary>
        private static readonly Version CurrentVersion = new Version(4, 5, 3);
        /// <summary>
        /// Oldest stored Version whose section DTOs CopyTo will still apply; a file carrying 4.0.4
        /// only gets its top-level values copied, while 4.0.5 or later also gets every section.
        /// </summary>
        private static readonly Version MinVersion = new Version(4, 0, 5);

        public AppSettingsDto() : base(CurrentVersion)
        { }

        /// <summary>
        /// Snapshots the given settings for saving: each section becomes its own DTO, and top-level
        /// values are wrapped in holders that CopyTo reads back through TryGetValue.
        /// </summary>
        public AppSettingsDto(IAppSettings settings) : base(CurrentVersion)
        {
            MediaBarSettings = new MediaBarSettingsDto(settings.MediaBar);
            AudioVisualSettings = new AudioVisualSettingsDto(settings.Audiovisuals);
            DatabaseSettings = new DatabaseSettingsDto(settings.Database);
            DesignationSettings = new DesignationSettingsDto(settings.Designations);
            DiagnosticSettings = new DiagnosticSettingsDto(settings.Diagnostics);
            LicenseSettings = new LicenseSettingsDto(settings.Licensing);
            PresentationSettings = new PresentationSettingsDto(settings.Presentation);
            RegistrationSettings = new RegistrationSettingsDto(settings.MediaRegistration);
            PrintSettings = new PrintSettingsDto(settings.Printing);
            ExportSettings = new ExportSettingsDto(settings.Export);
            ImportSettings = new ImportSettingsDto(settings.Import);
            ReportSettings = new ReportSettingsDto(settings.Reporting);
            FileBrowserSettings = new FileBrowserSettingsDto(settings.FileBrowser);
            ImageStamperSettings = new ImageStamperSettingsDto(settings.ImageStamper);
            ProSyncSettings = new ProSyncSettingsDto(settings.ProSync);
            SuppressedUpdateVersions = settings.Updater.SuppressedUpdateVersions.ToArray();
            // Only the first five recent case paths are kept; with eight paths in the list,
            // entries six to eight are not saved.
            RecentCasePaths = settings.General.RecentCasePaths.Take(5).ToArray();
            UIScale = Dto.Create(settings.UserInterface.UIScale);
            ReleaseTrack = settings.Updater.ReleaseTrack;
            CheckForUpdatesAtLaunch = Dto.Create(settings.Updater.CheckForUpdatesAtLaunch);
            IsMainViewFullScreen = Dto.Create(settings.UserInterface.IsMainViewFullScreen);
            ResetUIHardwareAccelerationOnAppFocus = Dto.Create(settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus);
            IsWorkspaceToolbarVisible = Dto.Create(settings.UserInterface.IsWorkspaceToolbarVisible);
            IsFullKeyboardNavigationEnabled = Dto.Create(settings.UserInterface.IsFullKeyboardNavigationEnabled);
            MainViewBounds = Dto.Create(settings.UserInterface.MainViewBounds);
            ActiveWorkspace = WorkspaceDto.Create(settings.UserInterface.ActiveWorkspace);

            // Workspaces, hotkeys and log aspects stay null when the source collection is empty,
            // so XmlSerializer writes no element for them.
            if (settings.UserInterface.Workspaces.Any())
            {
                Workspaces = settings.UserInterface.Workspaces.Select(w => new WorkspaceDto(w)).ToArray();
            }

            if (settings.UserInterface.CustomHotkeys.Any())
            {
                CustomHotkeys = settings.UserInterface.CustomHotkeys.Select(c => new CommandHotkeyDto(c)).ToArray();
            }

            if (settings.General.DefaultCaseActivityLogAspects.Any())
            {
                DefaultCaseActivityLogAspects = settings.General.DefaultCaseActivityLogAspects.Select(c => Dto.Create(c)).ToArray();
            }

            LockPanes = Dto.Create(settings.UserInterface.LockPanes);
            Colors = settings.General.Colors.SelectToArray(c => Dto.Create(c));
            TempFolderPath = settings.General.TempFolderPath;
            SettingsFilePath = settings.General.SettingsFilePath;
            // The threshold is saved as total seconds; a 90-second TimeSpan is stored as 90, and
            // CopyTo turns it back with TimeSpan.FromSeconds.
            SharedCaseActivityNotifyThresholdSeconds = Dto.Create(settings.General.SharedCaseActivityNofifyThreshold.TotalSeconds);
            // Feature flags are stored as one space-separated string, so the flags a and b become
            // "a b"; CopyTo splits on spaces to rebuild the list.
            FeatureFlags = Dto.Create(settings.General.FeatureFlags.Join(" "), true);
        }

        /// <summary>
        /// Works in two stages: top-level values inside a try block whose exceptions are discarded,
        /// then the section DTOs, which still run if the first stage threw. An exception part-way
        /// through the first stage leaves the values already assigned in place and skips the rest
        /// of that stage.
        /// </summary>
        public override void CopyTo(IAppSettings destination, bool deepCopy = false)
        {
            try
            {
                // Upgrades run before any field is read, so whatever they change on this DTO is
                // what the following steps copy.
                DtoHelper.ApplyUpgrades(this);

                if (DefaultCaseActivityLogAspects.TryGetValues(out var aspects))
                {
                    destination.General.DefaultCaseActivityLogAspects = aspects;
                }

                // A null, empty or whitespace-only flags string leaves the destination's flags
                // untouched; otherwise empty pieces are dropped, so "a  b " yields a and b.
                if (FeatureFlags.TryGetValue(out var fflags))
                {
                    if (!string.IsNullOrWhiteSpace(fflags))
                    {
                        destination.General.FeatureFlags = fflags.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).AsReadOnlyArray();
                    }
                }

                // An empty colour array is treated like a missing one and keeps the destination's
                // colours.
                if (Colors.TryGetValues(out var colors) && colors.Count > 0)
                {
                    destination.General.Colors.SetItems(colors);
                }

                // ReleaseTrack, TempFolderPath and SettingsFilePath are applied only when they
                // hold non-whitespace text; a blank value keeps the current setting.
                if (!string.IsNullOrWhiteSpace(ReleaseTrack))
                {
                    destination.Updater.ReleaseTrack = ReleaseTrack;
                }

                if (CheckForUpdatesAtLaunch.TryGetValue(out var checkForUpdates))
                {
                    destination.Updater.CheckForUpdatesAtLaunch = checkForUpdates;
                }

                if (UIScale.TryGetValue(out var uiScale))
                {
                    destination.UserInterface.UIScale = uiScale;
                }

                // Unlike the strings, these arrays are only checked for null, so an empty array is
                // still passed to SetItems.
                if (SuppressedUpdateVersions != null)
                {
                    destination.Updater.SuppressedUpdateVersions.SetItems(SuppressedUpdateVersions.ToReadOnly());
                }

                if (RecentCasePaths != null)
                {
                    destination.General.RecentCasePaths.SetItems(RecentCasePaths.ToReadOnly());
                }

                if (LockPanes.TryGetValue(out var lockPanes))
                {
                    destination.UserInterface.LockPanes = lockPanes;
                }

                // Workspace and hotkey DTOs are turned back into settings objects through
                // TryCreate and TryCreateEach, and the destination is assigned only when that
                // reports success.
                if (ActiveWorkspace.TryCreate(out var workspace))
                {
                    destination.UserInterface.ActiveWorkspace = workspace;
                }

                if (Workspaces.TryCreateEach(out var workspaces, false))
                {
                    destination.UserInterface.Workspaces.SetItems(workspaces);
                }

                if (CustomHotkeys.TryCreateEach(out var commands, false))
                {
                    destination.UserInterface.CustomHotkeys.SetItems(commands);
                }

                if (MainViewBounds.TryGetValue(out var bounds))
                {
                    destination.UserInterface.MainViewBounds = bounds;
                }

                if (IsMainViewFullScreen.TryGetValue(out var isFullScreen))
                {
                    destination.UserInterface.IsMainViewFullScreen = isFullScreen;
                }

                if (ResetUIHardwareAccelerationOnAppFocus.TryGetValue(out var resetUiAcceleration))
                {
                    destination.UserInterface.ResetUIHardwareAccelerationOnAppFocus = resetUiAcceleration;
                }

                if (IsWorkspaceToolbarVisible.TryGetValue(out var toolbarVisible))
                {
                    destination.UserInterface.IsWorkspaceToolbarVisible = toolbarVisible;
                }

                if (IsFullKeyboardNavigationEnabled.TryGetValue(out var keyboardNav))
                {
                    destination.UserInterface.IsFullKeyboardNavigationEnabled = keyboardNav;
                }

                if (!string.IsNullOrWhiteSpace(TempFolderPath))
                {
                    destination.General.TempFolderPath = TempFolderPath;
                }

                if (!string.IsNullOrWhiteSpace(SettingsFilePath))
                {
                    destination.General.SettingsFilePath = SettingsFilePath;
                }

                if (SharedCaseActivityNotifyThresholdSeconds.TryGetValue(out var seconds))
                {
                    destination.General.SharedCaseActivityNofifyThreshold = TimeSpan.FromSeconds(seconds);
                }
            }
            catch (Exception)
            { }

            // A missing Version, or one below MinVersion, stops here: after the top-level values
            // but before any section DTO is copied. The comparison uses System.Version, so 4.0.10
            // counts as newer than 4.0.5.
            if (string.IsNullOrEmpty(Version) ||
                new Version(Version) < MinVersion)
            {
                return; // Do not update the sub-dto's
            }

            // Each section DTO is skipped when null, leaving that destination section unchanged.
            ImageStamperSettings?.CopyTo(destination.ImageStamper, false);
            MediaBarSettings?.CopyTo(destination.MediaBar, false);
            AudioVisualSettings?.CopyTo(destination.Audiovisuals, false);
            DatabaseSettings?.CopyTo(destination.Database, false);
            DesignationSettings?.CopyTo(destination.Designations, false);
            DiagnosticSettings?.CopyTo(destination.Diagnostics, false);
            PresentationSettings?.CopyTo(destination.Presentation, false);
            RegistrationSettings?.CopyTo(destination.MediaRegistration, false);
            PrintSettings?.CopyTo(destination.Printing, false);
            ExportSettings?.CopyTo(destination.Export, false);
            ImportSettings?.CopyTo(destination.Import, false);
            LicenseSettings?.CopyTo(destination.Licensing, false);
            ReportSettings?.CopyTo(destination.Reporting, false);
            FileBrowserSettings?.CopyTo(destination.FileBrowser, false);
            ProSyncSettings?.CopyTo(destination.ProSync, false);
        }

        public AudioVisualSettingsDto AudioVisualSettings { get; set; }
        public DatabaseSettingsDto DatabaseSettings { get; set; }
        public DesignationSettingsDto DesignationSettings { get; set; }
        public DiagnosticSettingsDto DiagnosticSettings { get; set; }
        public ExportSettingsDto ExportSettings { get; set; }
        public ImageWriterSettingsDto ImageWriterSettings { get; set; }
        public ImportSettingsDto ImportSettings { get; set; }
        public LicenseSettingsDto LicenseSettings { get; set; }
        public RegistrationSettingsDto RegistrationSettings { get; set; }
        public MediaBarSettingsDto MediaBarSettings { get; set; }
        public PresentationSettingsDto PresentationSettings { get; set; }
        public PrintSettingsDto PrintSettings { get; set; }
        public ReportSettingsDto ReportSettings { get; set; }
        public FileBrowserSettingsDto FileBrowserSettings { get; set; }
        public ImageStamperSettingsDto ImageStamperSettings { get; set; }
        public ProSyncSettingsDto ProSyncSettings { get; set; }

        /// <summary>
        /// XmlArrayItem names the element written for each array entry, here
        /// SuppressedUpdateVersion inside the SuppressedUpdateVersions element.
        /// </summary>
        [XmlArrayItem("SuppressedUpdateVersion")]
        public string[] SuppressedUpdateVersions { get; set; }
        public string ReleaseTrack { get; set; }
        public ValueDto<bool> CheckForUpdatesAtLaunch { get; set; }
        public ValueDto<bool> LockPanes { get; set; }
        public WorkspaceDto ActiveWorkspace { get; set; }
        public ValueDto<Spatial.Extent> MainViewBounds { get; set; }
        public ValueDto<bool> IsMainViewFullScreen { get; set; }
        [XmlArrayItem("Workspace")]
        public WorkspaceDto[] Workspaces { get; set; }
        [XmlArrayItem("Hotkey")]
        public CommandHotkeyDto[] CustomHotkeys { get; set; }
        public ValueDto<float> UIScale { get; set; }
        public ValueDto<bool> ResetUIHardwareAccelerationOnAppFocus { get; set; }
        public ValueDto<bool> IsWorkspaceToolbarVisible { get; set; }
        public ValueDto<bool> IsFullKeyboardNavigationEnabled { get; set; }
        [XmlArrayItem("Color")]
        public ValueDto<Color>[] Colors { get; set; }
        [XmlArrayItem("RecentCasePath")]
        public string[] RecentCasePaths { get; set; }
        public string TempFolderPath { get; set; }
        public string SettingsFilePath { get; set; }
        public ValueDto<double> SharedCaseActivityNotifyThresholdSeconds { get; set; }
        public StringDto FeatureFlags { get; set; }
        public ValueDto<LogAspect>[] DefaultCaseActivityLogAspects { get; set; }
    }
}
