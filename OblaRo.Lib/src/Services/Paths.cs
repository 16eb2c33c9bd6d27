/*
 * Resolves the app's file and folder locations from three roots: the directory of the executing
 * assembly, a per-user storage folder under ApplicationData and a machine-wide one under
 * CommonApplicationData. Most derived paths are recomputed on each read by combining a root with a
 * name from Resources, so setting a root property moves every path built on it. TempFolder and
 * DefaultCaseFolderLocation also consult app settings through the injected context. Log is built
 * from the static default log folder, so it does not follow UserStorageFolder.
 */
using System.Reflection;
using OblaRo.Properties;
using IOPath = System.IO.Path;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPaths))]
public class Paths : ObservableObject, IPaths, IAppPaths, ISystemPaths
{
    public Paths (IPathComparer comparer, IOblaRoContext oblaRoContext)
    {
        OblaRoContext = oblaRoContext;
        Comparer = comparer;

        // The install root is the folder holding the assembly that contains this class;
        // AssetsFolder, ResourcesFolder, SchemaFolder, Eula and AppWorkspaceFolder all hang off
        // it.
        _installFolder = IOPath.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
        // Both storage roots start at the static defaults and can be redirected later through
        // their setters.
        _userStorageFolder = DefaultUserStorageFolder;
        _machineStorageFolder = DefaultMachineStorageFolder;
    }

    /// <summary>
    /// With neither flag the suffix is "Regular"; otherwise "Bold" and "Italic" are appended in
    /// that order, so bold plus italic gives Assets/Fonts/SourceSansPro-BoldItalic.ttf under
    /// InstallFolder.
    /// </summary>
    public string GetDefaultFontPath (bool bold = false, bool italic = false)
    {
        var path = "SourceSansPro-";
        if (!bold && !italic) {
            path += "Regular";
        } else {
            if (bold) {
                path += "Bold";
            }

            if (italic) {
                path += "Italic";
            }
        }

        return IOPath.Combine (AssetsFolder, "Fonts", $"{path}.ttf");
    }


    protected IOblaRoContext OblaRoContext { get; }


    public IPathComparer Comparer { get; }

    /// <summary>
    /// Static, so this stays under the default user folder even when the UserStorageFolder property
    /// has been changed.
    /// </summary>
    public static string DefaultLogFolder => IOPath.Combine (DefaultUserStorageFolder, Resources.Path_LogFolderName);

    public static string DefaultUserStorageFolder => IOPath.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), Resources.Path_StorageFolderPath, Globals.ProductName);

    public static string DefaultDesktopFolder => Environment.GetFolderPath (Environment.SpecialFolder.Desktop);

    public static string DefaultMachineStorageFolder => IOPath.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), Resources.Path_StorageFolderPath, Globals.ProductName);

    private string _machineStorageFolder;

    public string MachineStorageFolder {
        get => _machineStorageFolder;
        set => Notifier.SetProperty (ref _machineStorageFolder, value, nameof (MachineStorageFolder));
    }


    private string _userStorageFolder;

    public string UserStorageFolder {
        get => _userStorageFolder;
        set => Notifier.SetProperty (ref _userStorageFolder, value, nameof (UserStorageFolder));
    }


    private string _installFolder;

    public string InstallFolder {
        get => _installFolder;
        set => Notifier.SetProperty (ref _installFolder, value, nameof (InstallFolder));
    }

    public string DefaultCaseFolderLocation
    {
        get
        {
            // The list order sets priority: the first entry that is not blank and whose directory
            // still exists wins, and later entries are not checked.
            foreach (var recentCaseFile in OblaRoContext.AppSettings.RecentCasePaths)
            {
                if (!string.IsNullOrWhiteSpace(recentCaseFile))
                {
                    string recentCaseFolderPath = IOPath.GetDirectoryName(recentCaseFile);
                    if (Directory.Exists(recentCaseFolderPath))
                    {
                        return recentCaseFolderPath;
                    }
                }
            }

            // Reached when the list is empty or no entry qualifies.
            return OblaRoContext.Paths.DesktopFolder;
        }
    }

    public string Eula => IOPath.Combine (InstallFolder, Resources.Path_ResourcesFolderName, Resources.Path_EulaFilename);

    public string DesktopFolder => DefaultDesktopFolder;

    public string TempFolder {
        get {
            var temp = OblaRoContext.AppSettings.TempFolderPath;
            // A configured folder that is missing and cannot be created is replaced by the system
            // temp path.
            if (!OblaRoContext.FileManager.IsFolderValidOrCreateable (temp)) {
                temp = IOPath.GetTempPath ();
            }

            // Only the parent is ensured here; the returned subfolder is not created by this
            // getter, and every read may touch the disk.
            OblaRoContext.FileManager.EnsureFolder (temp);
            return IOPath.Combine (temp, Resources.Path_TempFolderName);
        }
    }

    public string AssetsFolder => IOPath.Combine (InstallFolder, "Assets");
    public string UpdatesFolder => IOPath.Combine (UserStorageFolder, "Updates");
    public string ResourcesFolder => IOPath.Combine (InstallFolder, Resources.Path_ResourcesFolderName);
    public string DefaultSettingsUser => IOPath.Combine (UserStorageFolder, Resources.Path_DefaultSettingsFilename);
    public string DefaultSettingsMachine => IOPath.Combine (MachineStorageFolder, Resources.Path_DefaultSettingsFilename);
    public string SchemaFolder => IOPath.Combine (InstallFolder, Resources.Path_DatabaseSchemaFolderName);
    public string LocalSettings => IOPath.Combine (UserStorageFolder, Resources.Path_SettingsFilename);
    public string UserWorkspaceFolder => IOPath.Combine (UserStorageFolder, Resources.Path_WorkspaceFolderName);
    public string UserWorkspace => IOPath.Combine (UserWorkspaceFolder, Resources.Workspace_Filename_User);
    public string Log => IOPath.Combine (DefaultLogFolder, Resources.Path_LogFilename);
    public string AppWorkspaceFolder => IOPath.Combine (InstallFolder, Resources.Path_WorkspaceFolderName);
}
