/*
 * Exposes application file and folder locations as strings, plus a font path lookup whose two
 * flags both default to false, so a call with no arguments asks for neither bold nor italic.
 */
namespace OblaRo.Services;

public interface IAppPaths
{
    string GetDefaultFontPath(bool bold = false, bool italic = false);

    string Eula { get; }
    string Log { get; }
    string AssetsFolder { get; }
    string UpdatesFolder { get; }
    string ResourcesFolder { get; }
    string DefaultSettingsUser { get; }
    string DefaultSettingsMachine { get; }
    string SchemaFolder { get; }
    string LocalSettings { get;  }
    string UserWorkspaceFolder { get;  }
    string AppWorkspaceFolder { get; }
    string InstallFolder { get;  }
    string UserWorkspace { get;  }
    string DefaultCaseFolderLocation { get; }
    string UserStorageFolder { get;  }
    string MachineStorageFolder { get;  }
}
