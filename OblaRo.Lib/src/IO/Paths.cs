/*
 * Resolves the application's folder and file locations. The install folder comes from the running
 * assembly, and the per-user and per-machine storage folders sit under the system application-data
 * folders. Paths for settings, workspaces, updates, logs, assets and fonts are built under these.
 * Its only mutable state is those three root folders, and every derived path is recomputed on each
 * get, so replacing a root through its setter moves every path built on it. Some getters read
 * application settings through the injected context, and TempFolder creates its base folder as a
 * side effect.
 */
using System;
using System.IO;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Properties;

namespace OblaRo.IO
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPaths))]
    public class Paths : ObservableObject, IPaths, IAppPaths, ISystemPaths
    {
        #region Member Data

        private string _userStorageFolder;
        private string _machineStorageFolder;
        private string _installFolder;

        #endregion // Member Data

        #region Init / Cleanup

        public Paths(IPathComparer comparer, IOblaRoContext oblaRoContext)
        {
            OblaRoContext = oblaRoContext;
            Comparer = comparer;

            // This is the location of the executing assembly, so the install folder is wherever
            // this library's file is loaded from.
            _installFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            _userStorageFolder = DefaultUserStorageFolder;
            _machineStorageFolder = DefaultMachineStorageFolder;
        }

        #endregion // Init / Cleanup

        #region Properties

        protected IOblaRoContext OblaRoContext { get; }
        public IPathComparer Comparer { get; }

        /// <summary>
        /// The static defaults depend only on special folders and resource strings, not on instance
        /// state. Log builds on DefaultLogFolder, so it stays under the default user storage folder
        /// even after UserStorageFolder is changed.
        /// </summary>
        public static string DefaultLogFolder
        {
            get { return Path.Combine(DefaultUserStorageFolder, Resources.Path_LogFolderName); }
        }

        public static string DefaultUserStorageFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Path_StorageFolderPath, Globals.ProductName); }
        }

        public static string DefaultDesktopFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Desktop); }
        }

        public static string DefaultMachineStorageFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.Path_StorageFolderPath, Globals.ProductName); }
        }

        public string MachineStorageFolder
        {
            get { return _machineStorageFolder; }
            set { Notifier.SetProperty(ref _machineStorageFolder, value, nameof(MachineStorageFolder)); }
        }

        public string UserStorageFolder
        {
            get { return _userStorageFolder; }
            set { Notifier.SetProperty(ref _userStorageFolder, value, nameof(UserStorageFolder)); }
        }

        public string InstallFolder
        {
            get { return _installFolder; }
            set { Notifier.SetProperty(ref _installFolder, value, nameof(InstallFolder)); }
        }

        public string DefaultCaseFolderLocation
        { 
            get 
            {
                // Takes the first recent case path, in stored order, that is non-blank and whose
                // containing folder still exists, and returns that folder. If none qualify, the
                // desktop folder from the context's paths is used. For example, given a blank
                // entry, then a path in a deleted folder, then a path in an existing folder, the
                // third entry's folder is returned.
                var paths = OblaRoContext.AppSettings.General.RecentCasePaths;
                foreach(var path in paths)
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        var folder = Path.GetDirectoryName(path);
                        if(Directory.Exists(folder))
                        {
                            return folder;
                        }
                    }
                }

                return OblaRoContext.Paths.DesktopFolder;
            } 
        }
        public string Eula
        {
            get { return Path.Combine(InstallFolder, Resources.Path_ResourcesFolderName, Resources.Path_EulaFilename); }
        }

        public string DesktopFolder
        {
            get { return Paths.DefaultDesktopFolder; }
        }

        public string TempFolder
        {
            get
            {
                // Falls back to the system temp path when the configured folder is neither valid
                // nor creatable. The chosen base folder is then created if needed, but the
                // returned subfolder beneath it is not created here.
                var tmpFolderPath = OblaRoContext.AppSettings.General.TempFolderPath;
                if (!OblaRoContext.FileManager.IsFolderValidOrCreateable(tmpFolderPath))
                {
                    tmpFolderPath = System.IO.Path.GetTempPath();
                }

                OblaRoContext.FileManager.EnsureFolder(tmpFolderPath);
                return Path.Combine(tmpFolderPath, Resources.Path_TempFolderName);
            }
        }

        public string AssetsFolder
        {
            get { return Path.Combine(InstallFolder, "Assets"); }
        }

        public string UpdatesFolder
        {
            get { return Path.Combine(UserStorageFolder, "Updates"); }
        }

        public string ResourcesFolder
        {
            get { return Path.Combine(InstallFolder, Resources.Path_ResourcesFolderName); }
        }

        public string DefaultSettingsUser
        {
            get { return Path.Combine(UserStorageFolder, Resources.Path_DefaultSettingsFilename); }
        }

        public string DefaultSettingsMachine
        {
            get { return Path.Combine(MachineStorageFolder, Resources.Path_DefaultSettingsFilename); }
        }

        public string SchemaFolder
        {
            get { return Path.Combine(InstallFolder, Resources.Path_DatabaseSchemaFolderName); }
        }

        public string LocalSettings
        {
            get { return Path.Combine(UserStorageFolder, Resources.Path_SettingsFilename); }
        }

        public string UserWorkspaceFolder
        {
            get { return Path.Combine(UserStorageFolder, Resources.Path_WorkspaceFolderName); }
        }

        public string UserWorkspace
        {
            get { return Path.Combine(UserWorkspaceFolder, Resources.Workspace_Filename_User); }
        }

        public string Log
        {
            get { return Path.Combine(DefaultLogFolder, Resources.Path_LogFilename); }
        }

        public string AppWorkspaceFolder
        {
            get { return Path.Combine(InstallFolder, Resources.Path_WorkspaceFolderName); }
        }

        public IFontInfo GetDefaultFont(FontVariant variant = FontVariant.Regular)
        { 
            bool bold = variant.HasFlag(FontVariant.Bold);
            bool italic = variant.HasFlag(FontVariant.Italic);

            string fontFileName = "SourceSansPro-";
            // Only a variant with neither flag gets the Regular suffix. Otherwise Bold and then
            // Italic are appended, so Bold plus Italic yields the BoldItalic file and Italic alone
            // yields the Italic file, never RegularItalic.
            if(!bold && !italic) // Regular
            {
                fontFileName += "Regular";
            }
            else
            {
                if(bold)
                {
                    fontFileName += "Bold";
                }

                if(italic)
                {
                    fontFileName += "Italic";
                }
            }

            // Only the path is built; whether the file exists is not checked here.
            string fontFilePath = Path.Combine(AssetsFolder, "Fonts", fontFileName + ".ttf");

            var result = new FontInfo();
            result.Name = "Source Sans Pro";
            result.Path = fontFilePath;
            result.Variant = variant;
            return result;
        }

        public IFontInfo GetSansCondensedFont(FontVariant variant = FontVariant.Regular)
        {
            bool bold = variant.HasFlag(FontVariant.Bold);
            bool italic = variant.HasFlag(FontVariant.Italic);

            string fontFileName = "ARIALN";
            if (bold)
            {
                fontFileName += "B";
            }

            if (italic)
            {
                fontFileName += "I";
            }

            string fontFilePath = Path.Combine(AssetsFolder, "Fonts", fontFileName + ".ttf");

            var result = new FontInfo();
            result.Name = "Arial Narrow";
            result.Path = fontFilePath;
            result.Variant = variant;
            return result;
        }
        #endregion // Properties
    }
}
