/*
 * Holds four flags, each given to the constructor and exposed as a get-only property; nothing here
 * derives or checks them.
 */
namespace OblaRo.ViewModels.Preferences;

public struct CaseFolderPathStatus
{
    public CaseFolderPathStatus(bool isSet, bool isDefault, bool isWithinCaseFolder, bool exists)
    {
        IsSet = isSet;
        IsDefault = isDefault;
        IsWithinCaseFolder = isWithinCaseFolder;
        Exists = exists;
    }

    public bool IsSet { get; }

    public bool IsDefault { get; }

    public bool IsWithinCaseFolder { get; }

    public bool Exists { get; }
}
