/*
 * Base for providers that keep a SoftwareKey license file in a License folder under the user's
 * storage folder. GetLicense loads that file into a new license object, falls back to an empty
 * license when the file is missing or fails to load, and remembers the result. GetDiagnosticCode
 * and GetLicenseInfo turn license errors and statuses into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;

using com.softwarekey.Client.Licensing;

using OblaRo.Licensing;
using OblaRo.Services;

using ISystemInfo = OblaRo.Services.ISystemInfo;

namespace OblaRo.Windows.Licensing
{
  public abstract class SoloLicenseProvider<TLicense> : LicenseProvider
    where TLicense : License, SoftwareKey.ISoloLicense
  {

    protected abstract TLicense CreateLicense();
    protected abstract string LicenseFilename { get; }

    static readonly string DefaultLicenseFolderName = "License";

    TLicense _license;

    protected SoloLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
      : base(systemInfo, licenseService)
    {
      KeyCaption = "License ID";
      PasswordCaption = "Activation Password";
      IsPasswordRequired = true;
      LicenseFolderPath = Path.Combine(paths.UserStorageFolder, DefaultLicenseFolderName);
    }

    /// <summary>
    /// Only statuses produced by this provider are accepted. An inactive status shows just Not
    /// Licensed and reports not expired. The expiry row appears only when the status yields a
    /// friendly expiration date.
    /// </summary>
    public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
    {
      if (status.Provider != this)
        throw new ArgumentException("Provider mismatch.");

      var info = new Dictionary<string, string>();

      if (!status.IsActive())
      {
        info.Add(KeyCaption, "Not Licensed.");
        isExpired = false;
        return info;
      }

      info.Add(KeyCaption, status.LicenseKeyMasked);
      info.Add("Installation ID", status.InstallationId);
      info.Add("Subscription", status.LicenseType);
      if (status.TryGetExpirationDateFriendly(out string expirationFriendly, out _, out isExpired))
        info.Add("Expires", expirationFriendly);

      return info;
    }

    /// <summary>
    /// Joins the error and extended numbers with a hyphen and drops any part that is zero or less.
    /// Examples: 9102 and 5016 give 9102-5016, 0 and 5016 give 5016, and a null license or no error
    /// gives an empty string.
    /// </summary>
    protected string GetDiagnosticCode(License license)
    {
      var licenseError = license?.LastError;
      var errorNumber = 0; var extendedErrorNumber = 0;

      if (licenseError != null)
      {
        errorNumber = licenseError.ErrorNumber;
        extendedErrorNumber = licenseError.ExtendedErrorNumber;
      }

      var code = "";
      if (errorNumber > 0)
      {
        code = errorNumber.ToString();
        if (extendedErrorNumber > 0)
          code += "-";
      }
      if (extendedErrorNumber > 0)
        code += extendedErrorNumber.ToString();

      return code;
    }

    protected TLicense GetLicense()
    {
      if (!Directory.Exists(LicenseFolderPath))
        Directory.CreateDirectory(LicenseFolderPath);

      var licenseFilePath = LicensePath;
      TLicense license = default;

      if (File.Exists(licenseFilePath))
      {
        license = CreateLicense();
        if (!license.LoadFile(licenseFilePath))
          license = default;
      }

      license ??= CreateLicense();
      return _license = license;
    }

    protected void DiscardLicense()
    {
      _license = default;
    }

    public string LicenseFolderPath { get; }

    public string LicensePath => Path.Combine(LicenseFolderPath, LicenseFilename);

  }
}
