//------------------------------------------------------------------------------
// Strongly typed access to the strings in Resources.resx.
//------------------------------------------------------------------------------

namespace OblaRo.Properties {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The application's localizable strings, looked up in the current UI culture.
    /// </summary>
    public class Resources {

        private static ResourceManager? resourceMan;

        internal Resources() {
        }

        public static ResourceManager ResourceManager {
            get {
                resourceMan ??= new ResourceManager("OblaRo.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo? Culture { get; set; }

        /// <summary>
        /// Looks up a string like "An unexpected error has occurred.".
        /// </summary>
        public static string Error_Unexpected => ResourceManager.GetString(nameof(Error_Unexpected), Culture)!;

        /// <summary>
        /// Looks up a string like "resources/ggml/{0}".
        /// </summary>
        public static string App_Server_GgmlPath => ResourceManager.GetString(nameof(App_Server_GgmlPath), Culture)!;

        public static string Path_StorageFolderPath => ResourceManager.GetString(nameof(Path_StorageFolderPath), Culture)!;

        public static string Path_LogFolderName => ResourceManager.GetString(nameof(Path_LogFolderName), Culture)!;

        public static string Path_LogFilename => ResourceManager.GetString(nameof(Path_LogFilename), Culture)!;

        public static string Path_TempFolderName => ResourceManager.GetString(nameof(Path_TempFolderName), Culture)!;

        public static string Path_ResourcesFolderName => ResourceManager.GetString(nameof(Path_ResourcesFolderName), Culture)!;

        public static string Path_EulaFilename => ResourceManager.GetString(nameof(Path_EulaFilename), Culture)!;

        public static string Path_DefaultSettingsFilename => ResourceManager.GetString(nameof(Path_DefaultSettingsFilename), Culture)!;

        public static string Path_SettingsFilename => ResourceManager.GetString(nameof(Path_SettingsFilename), Culture)!;

        public static string Path_DatabaseSchemaFolderName => ResourceManager.GetString(nameof(Path_DatabaseSchemaFolderName), Culture)!;

        public static string Path_WorkspaceFolderName => ResourceManager.GetString(nameof(Path_WorkspaceFolderName), Culture)!;

        public static string Path_LicenseFolderName => ResourceManager.GetString(nameof(Path_LicenseFolderName), Culture)!;

        public static string Workspace_Filename_User => ResourceManager.GetString(nameof(Workspace_Filename_User), Culture)!;
    }
}
