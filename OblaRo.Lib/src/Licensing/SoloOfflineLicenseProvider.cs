/*
 * Handles activation by exchanged codes for a license kept in a local file. GetOfflineRequestCodes
 * produces the two request codes the user exchanges for responses. Activate parses the license ID
 * and the two request and two response codes, clears any earlier license through Deactivate,
 * passes the codes to the library and then revalidates. ValidateLicenseInternal turns the license
 * file into a LicenseStatus. Validation, activation and deactivation catch exceptions and report
 * them as a status carrying a diagnostic code.
 */
using System;
using System.Collections.Generic;

using com.softwarekey.Client.Compatibility.ProtectionPLUS4;

using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Licensing.SoftwareKey;

using ISystemInfo = OblaRo.Services.ISystemInfo;

namespace OblaRo.Licensing
{
  public class SoloOfflineLicenseProvider
    : SoloLicenseProvider<SoftwareKeyWriteableLicense>
  {

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }
      = new[] { LicenseActivationMethod.SoloOfflineCodes };

    public SoloOfflineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
      : base(systemInfo, paths, licenseService)
    {
      ProviderName = "Offline License Provider";
    }

    /// <summary>
    /// Loads the license from disk when none is passed. A license that passes validation and the
    /// end date check reports Activated with a masked key, the temporary activation type and no
    /// installation ID.
    /// </summary>
    protected override LicenseStatus ValidateLicenseInternal(SoftwareKeyWriteableLicense license)
    {

      try
      {

        license ??= GetLicense();

        if (!license.Validate())
        {
          // An error state that still counts as active must not be reported after a failed
          // validation, so it is forced to no license.
          if (!license.TryGetErrorState(out LicenseState errorState) || errorState.IsActive())
            errorState = LicenseState.Inactive_NoLicense;

          return new LicenseStatus(this, errorState, GetDiagnosticCode(license));
        }

        var expirationDateUtc = license.EffectiveEndDate;
        var expires = license.EffectiveEndDate != DateTime.MinValue;
        // An end date of DateTime.MinValue skips this check. An end date more than a day in the
        // past is reported as invalid system time rather than as expiry, so a license that ended
        // less than a day ago still passes.
        if (expires && license.EffectiveEndDate < DateTime.Now.AddDays(-1))
          return new LicenseStatus(this, LicenseState.Inactive_SystemTimeInvalid, GetDiagnosticCode(license));

        var state = LicenseState.Activated;
        var licenseType = "Temporary Activation";
        var installationId = "";
        var licenseId = license.LicenseID;
        // A default ID of zero shows N/A; any other ID is masked before it enters the status.
        var licenseKey = licenseId == default ? "N/A" : MaskLicenseKey(licenseId.ToString());

        if (license.IsTimeLimitedWarningRequired())
          state |= LicenseState.Activated_WithinExpiredWarningPeriod;

        return new LicenseStatus(this, state, licenseKey, licenseType, expirationDateUtc, installationId, null, null, null, null,
          GetDiagnosticCode(license), null);
      }
      catch (Exception ex)
      {
        Log.Warning($"License validation exception: {ex.Message}", LogAspect.Exception,
          details: ex.ToString());
        // license may be null if GetLicense threw; GetDiagnosticCode then returns an empty code.
        var diagnosticCode = GetDiagnosticCode(license);
        var systemMessage = ex.ToString();
        return new LicenseStatus(this, LicenseState.Inactive_NoLicense, diagnosticCode, systemMessage);
      }
    }

    /// <summary>
    /// Removes the local license. Any failure reports Unknown with a diagnostic code, falling
    /// back to the exception message when no license error was recorded.
    /// </summary>
    public override LicenseStatus Deactivate()
    {
      SoftwareKeyWriteableLicense license = null;
      var diagnosticCode = default(string);
      var systemMessage = default(string);

      try
      {

        license = GetLicense();
        // Only a successful removal deletes the files. A false result keeps them and reports
        // Unknown with the library's error code.
        if (license.RemoveLicense())
        {
          DeleteLicenseFiles();
          return new LicenseStatus(this, LicenseState.Inactive_NoLicense);
        }

        diagnosticCode = GetDiagnosticCode(license);
      }
      catch (Exception ex)
      {
        diagnosticCode = GetDiagnosticCode(license);
        systemMessage = ex.ToString();

        // An exception from GetLicense itself leaves license null, so this fallback applies.
        if (string.IsNullOrWhiteSpace(diagnosticCode))
          diagnosticCode = ex.Message;
      }

      return new LicenseStatus(this, LicenseState.Unknown, diagnosticCode, systemMessage);
    }

    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
      SoftwareKeyWriteableLicense license = null;
      try
      {

        var licenseId = 0;
        var licenseKey = param.Password;
        // The key field must parse as an integer license ID and the password must not be blank.
        // Either failure throws into the catch below, which reports Inactive_NoLicense because
        // license is still null.
        if (!int.TryParse(param.LicenseKey, out licenseId) || string.IsNullOrWhiteSpace(licenseKey))
          throw new ArgumentException("Invalid license ID or password.");

        if (param.Method != LicenseActivationMethod.SoloOfflineCodes)
          throw new ArgumentException("This provider is unable to process online activation.");

        license = GetLicense();

        var licenseStatus = ValidateLicense();

        // Activating the same license ID again while active returns the current status without
        // touching the file.
        if (licenseStatus.IsActive() && license.LicenseID.ToString() == param.LicenseKey)
        {
          Log.Info($"Solo license already activated: {MaskLicenseKey(param.LicenseKey)}", LogAspect.Exception);
          return licenseStatus;
        }

        // Deactivate's result is not checked. The license is reloaded afterwards so that
        // activation works on a fresh object.
        Deactivate();

        license = GetLicense();

        var activated = false;

        var offlineRequestCodes = param.OfflineRequestCodes ?? new string[0];
        var offlineResponseCodes = param.OfflineResponseCodes ?? new string[0];

        // Exactly two request codes and two response codes, all integers, are needed. Any other
        // count or a non-numeric code leaves activated false, so the library is never called and
        // the result comes from the license's last error or is Inactive_NoLicense.
        if (offlineRequestCodes.Count == 2 &&
            offlineResponseCodes.Count == 2)
        {
          {
            var licenseCode2 = 0; var responseCode2 = 0;

            var validLicenseCodes = int.TryParse(offlineRequestCodes[0], out var licenseCode1) &&
                                    int.TryParse(offlineRequestCodes[1], out licenseCode2);

            var validResponseCodes = int.TryParse(offlineResponseCodes[0], out var responseCode1) &&
                                     int.TryParse(offlineResponseCodes[1], out responseCode2);

            if (validLicenseCodes && validResponseCodes)
              activated = license.Activate(licenseId, licenseKey, licenseCode1, licenseCode2, responseCode1, responseCode2);
          }
        }

        var diagnosticCode = GetDiagnosticCode(license);

        if (!activated)
          return new LicenseStatus(this, license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Inactive_NoLicense, diagnosticCode);

        // The returned status comes from a fresh validation, not from the result of the Activate
        // call.
        licenseStatus = ValidateLicense();

        license = GetLicense();
        diagnosticCode = GetDiagnosticCode(license);

        return licenseStatus;
      }
      catch (Exception ex)
      {
        var diagnosticCode = GetDiagnosticCode(license);
        var systemMessage = ex.ToString();
        return new LicenseStatus(this,
          license != null && license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Inactive_NoLicense,
          diagnosticCode, systemMessage);
      }
    }

    /// <summary>
    /// The first code does not depend on the license, while the second is derived from the current
    /// system identifiers. The caller is told to expect two response codes.
    /// </summary>
    public override IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
    {
      var license = GetLicense();
      var code1 = PLUS4Methods.GenerateUserCode1Value();
      var code2 = PLUS4Methods.GenerateUserCode2Value(license.CurrentIdentifiers);
      responseCodeCount = 2;
      return new[] { code1.ToString(), code2.ToString() };
    }

    protected override SoftwareKey.SoftwareKeyWriteableLicense CreateLicense(string path)
    {
      return new SoftwareKeyWriteableLicense(path);
    }

    protected override string LicenseFilename => "License.lfxt";
  }
}
