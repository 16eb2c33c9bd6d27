/*
 * Base for providers whose license is stored as identical copies of one file in several folders:
 * the user storage folder, plus the machine storage folder on Windows. A derived class supplies
 * the filename, how to build a license object for a path, and how to judge a loaded license.
 * ValidateLicense takes the most recently written copy that loads and passes it to
 * ValidateLicenseInternal. SyncLicenseFiles copies one copy over all the others and
 * DeleteLicenseFiles removes every copy, keeping the folders in step.
 */
using com.softwarekey.Client.Licensing;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Licensing.SoftwareKey;
using OblaRo.Properties;
using OblaRo.IO;

namespace OblaRo.Licensing;

public abstract class SoloLicenseProvider<TLicense> : LicenseProvider
    where TLicense : class, ISoloLicense
{
    #region Constructors

    /// <summary>
    /// The user folder is added first, so LicenseFilePaths[0] is always the user path, which
    /// GetLicense falls back to.
    /// </summary>
    protected SoloLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService) : base(systemInfo, licenseService)
    {
        KeyCaption = "License ID";
        PasswordCaption = "Activation Password";
        IsPasswordRequired = true;
        IsKeyRequired = true;
        
        List<string> licFolderPaths = new List<string>
        {
            Path.Combine(paths.UserStorageFolder, Resources.Path_LicenseFolderName)
        };
        if (Globals.Platform.Target.IsWindows)
        {   
            // Only Windows uses non-user licenses.
            licFolderPaths.Add(Path.Combine(paths.MachineStorageFolder, Resources.Path_LicenseFolderName));
        }
        LicenseFolderPaths = licFolderPaths.AsReadOnlyArray();
    }
        
    #endregion

    #region Public Instance Methods
        
    /// <summary>
    /// Sealed so that derived classes change only ValidateLicenseInternal; the argument is null
    /// when no copy loads.
    /// </summary>
    public sealed override LicenseStatus ValidateLicense() => ValidateLicenseInternal(GetLatestLicense());

    public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
    {

        // A status from another provider throws; an inactive one gives a single "Not Licensed."
        // entry under KeyCaption.
        if (status.Provider != this) throw new ArgumentException("Provider mismatch.");

        Dictionary<string, string> info = new Dictionary<string, string>();

        if (!status.IsActive())
        {
            info.Add(KeyCaption, "Not Licensed.");
            isExpired = false;
            return info;
        }

        // ---- Licensee ----
        ICustomerInfo? customer = status.Customer;
        if (customer is not null && Globals.HasFeature_Licensing_ShowLicensee)
        {
            info.Add("Licensed to", customer.DisplayName);
        }


        // A null key, installation ID or license type is shown as an empty string, so these three
        // keys are always present for an active status.
        info.Add(KeyCaption, status.LicenseKeyMasked ?? string.Empty);

        info.Add("Installation ID", status.InstallationId ?? string.Empty);

        // ---- License Type ----
        info.Add("Subscription", status.LicenseType ?? string.Empty);


        // ---- Expires ----
        if (status.TryGetExpirationDateFriendly(out string? expiresOn, out _, out isExpired))
        {
            info.Add("Expires", expiresOn);
        }


        return info;
    }
        
    #endregion

    #region Protected Instance Methods

    /// <summary>
    /// Joins the error and extended error numbers with a dash, leaving out any that is zero: 12 and
    /// 3 give "12-3", 12 and 0 give "12", 0 and 3 give "3", and a null license or error gives "".
    /// </summary>
    protected string GetDiagnosticCode(License license)
    {
        LicenseError? error = license?.LastError;

        int errNum = 0;
        int extErrNum = 0;

        if (error is not null)
        {
            errNum = error.ErrorNumber;
            extErrNum = error.ExtendedErrorNumber;
        }

        string diagnosticCode = "";
        if (errNum > 0) { diagnosticCode = errNum.ToString(); if (extErrNum > 0) diagnosticCode += "-"; }
        if (extErrNum > 0) diagnosticCode += extErrNum.ToString();

        return diagnosticCode;
    }

    /// <summary>
    /// Errors 9101 to 9107 are the license server out of reach; any other failure is the
    /// license's own.
    /// </summary>
    protected static LicenseState GetErrorState(License license)
        => license.LastError?.ErrorNumber is >= 9101 and <= 9107
            ? LicenseState.Inactive_ServerInaccessible
            : LicenseState.Inactive_Other;

    #endregion

    #region Protected Abstract Methods
    protected abstract LicenseStatus ValidateLicenseInternal(TLicense license);
    protected abstract TLicense CreateLicense(string path);

    /// <summary>
    /// Returns false, with license left null, when the path is null or empty, the file is missing,
    /// or LoadFile fails.
    /// </summary>
    protected bool TryLoadLicense(string path, out TLicense license)
    {
        license = default;
         
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return false;
        }

        TLicense lic = CreateLicense(path);
        if (!lic.LoadFile()) // Loads general license parts (not server - serverless...)
        {
            return false;
        }

        license = lic;
        return true;
    }

    /// <summary>
    /// The copy with the newest write time wins; because the comparison is strict, a tie keeps the
    /// copy found first in path order. The winner is then loaded again through TryLoadLicense, and
    /// null is returned when no copy qualifies.
    /// </summary>
    protected TLicense? GetLatestLicense()
    {
        IReadOnlyList<TLicense> licenseFiles = GetAllLicenses();

        DateTime latestDate = DateTime.MinValue;
        TLicense latestLicense = default;

        foreach (TLicense license in licenseFiles)
        {
            if (File.Exists(license.LicenseFilePath))
            {
                DateTime dt = File.GetLastWriteTime(license.LicenseFilePath);
                if (dt > latestDate)
                {
                    latestDate = dt;
                    latestLicense = license;
                }
            }
        }

        return TryLoadLicense(latestLicense?.LicenseFilePath, out TLicense lic) ? lic : default;
    }

    /// <summary>
    /// The latest copy that loads, or a new license at the first path when none does; never null.
    /// </summary>
    protected TLicense GetLicense() => GetLatestLicense() ?? CreateLicense(LicenseFilePaths[0]);

    /// <summary>
    /// Tries each path once and skips copies that are missing or fail to load, so the list can be
    /// empty.
    /// </summary>
    protected IReadOnlyList<TLicense> GetAllLicenses()
    {

        List<TLicense> licenses = new List<TLicense>();

        foreach (string folderPath in LicenseFilePaths)
        {
            if (TryLoadLicense(folderPath, out TLicense lic))
            {
                licenses.Add(lic);
            }
        }

        return licenses;
    }

    /// <summary>
    /// Every folder is created first so no copy fails for want of a directory; each path other than
    /// the source's is then overwritten with the source file.
    /// </summary>
    protected void SyncLicenseFiles(TLicense source)
    {
        foreach (string licFolder in LicenseFolderPaths)
        {
            Directory.CreateDirectory(licFolder);
        }

        string sourcePath = source.LicenseFilePath;
        string[] others = LicenseFilePaths.Where(p => p != sourcePath).ToArray();

        foreach (string licPath in others)
        {
            File.Copy(sourcePath, licPath, true);
        }
    }

    /// <summary>
    /// An IOException on one path is ignored so the remaining paths are still tried; other
    /// exceptions propagate.
    /// </summary>
    protected void DeleteLicenseFiles()
    {
        foreach (string path in LicenseFilePaths)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException) {/*no-op*/}
        }
    }

    protected abstract string LicenseFilename { get; }

    public override string LicenseFileName => LicenseFilename;

    public IReadOnlyArray<string> LicenseFolderPaths { get; }
    /// <summary>
    /// Recomputed on each access, in the same order as LicenseFolderPaths.
    /// </summary>
    public IReadOnlyArray<string> LicenseFilePaths => LicenseFolderPaths.SelectToReadOnly(p => Path.Combine(p, LicenseFilename));

    #endregion
}
