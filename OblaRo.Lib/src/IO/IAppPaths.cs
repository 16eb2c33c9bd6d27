using OblaRo.Media;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides application-related paths.
    /// </summary>
    public interface IAppPaths
    {
        /// <summary>
        /// Gets the path to the EULA file.
        /// </summary>
        string Eula { get; }

        /// <summary>
        /// Gets the path to the logs folder.
        /// </summary>
        string Log { get; }

        /// <summary>
        /// Gets the path to the Assets folder, which includes things like fonts, 2nd auto-detect dictionary, etc.
        /// </summary>
        string AssetsFolder { get; }

        /// <summary>
        /// Gets the path to the Updates folder.
        /// </summary>
        string UpdatesFolder { get; }

        /// <summary>
        /// Gets the path to the OblaRo resources folder.
        /// </summary>
        string ResourcesFolder { get; }

        /// <summary>
        /// Gets the path to the file containing the default user settings.
        /// </summary>
        string DefaultSettingsUser { get; }

        /// <summary>
        /// Gets the path to the file containing the default machine settings.
        /// </summary>
        string DefaultSettingsMachine { get; }

        /// <summary>
        /// Gets the path to OblaRo XML schemas.
        /// </summary>
        string SchemaFolder { get; }

        /// <summary>
        /// Gets the path to the local settings file.
        /// </summary>
        string LocalSettings { get; }

        /// <summary>
        /// Gets the path of the most recently used workspace if it exists; otherwise the <see cref="AppWorkspaceFolder"/>.
        /// </summary>
        string UserWorkspace { get; }

        /// <summary>
        /// Gets the path to the default application user workspace folder (an OblaRo Workspaces folder in My Documents).
        /// </summary>
        string UserWorkspaceFolder { get; }

        /// <summary>
        /// Gets the root path of the folder containing the OblaRo app's executable and assets.
        /// </summary>
        string AppWorkspaceFolder { get; }

        /// <summary>
        /// Folder where the application is installed.
        /// </summary>
        string InstallFolder { get; }

        /// <summary>
        /// Folder offered by default when a new case is created.
        /// </summary>
        string DefaultCaseFolderLocation { get; }

        /// <summary>
        /// Gets the path to the user settings folder.
        /// </summary>
        string UserStorageFolder { get; }

        /// <summary>
        /// Gets the path to the machine configurations folder, which is common for all users.
        /// </summary>
        string MachineStorageFolder { get; }

        /// <summary>
        /// Returns the font metadata used by default for the requested variant.
        /// </summary>
        IFontInfo GetDefaultFont(FontVariant variant = FontVariant.Regular);

        /// <summary>
        /// Returns a condensed sans font used where horizontal space is limited.
        /// </summary>
        IFontInfo GetSansCondensedFont(FontVariant variant = FontVariant.Regular);
    }
}
