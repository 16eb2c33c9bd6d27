/*
 * Runs online licensing: activation, online deactivation, validation of the stored license, and a
 * link for managing licenses, each working on a read-only license object obtained through
 * GetLicense. Activate checks its input, returns early when the same ID is already active, and
 * otherwise calls Deactivate to clear the previous activation. It then reloads the license,
 * activates it with the service and validates again. Library errors are turned into states through
 * the TryGetErrorState extension, and warning flags are added to Activated. Activate, Deactivate
 * and validation return failures as LicenseStatus values, while GetManageLicensesUrl throws for a
 * missing ID or password.
 */
using System;
using System.Collections.Generic;

using com.softwarekey.Client.Licensing;

using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Licensing.SoftwareKey;

using ISystemInfo = OblaRo.Services.ISystemInfo;

namespace OblaRo.Licensing
{
  public class SoloOnlineLicenseProvider
    : SoloLicenseProvider<SoftwareKeyReadOnlyLicense>
  {

    /// <summary>
    /// Activate accepts only SoloOnline and turns any other method into an error status.
    /// </summary>
    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }
      = new[] { LicenseActivationMethod.SoloOnline };

    public SoloOnlineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
      : base(systemInfo, paths, licenseService)
    {
      ProviderName = "Online License Provider";
      HasManageLicensesUrl = true;
    }

    /// <summary>
    /// With no parameters, the stored license supplies the ID and password; null is returned when
    /// nothing is activated, meaning LicenseID is 0.
    /// </summary>
    public override string GetManageLicensesUrl(ILicenseActivationParameters license)
    {
      string licenseId; string activationPassword;

      if (license is null)
      {
        var licObj = GetLicense();
        if (licObj == null || licObj.LicenseID == 0)
          return null;
        licenseId = licObj.LicenseID.ToString();
        activationPassword = licObj.ActivationPassword;
      }
      else
      {
        licenseId = license.LicenseKey;
        activationPassword = license.Password;
      }

      // Both values are required for the URL; missing values throw instead of building a partial
      // link.
      if (string.IsNullOrWhiteSpace(licenseId) || string.IsNullOrWhiteSpace(activationPassword))
        throw new ArgumentException("Invalid license ID or password.");

      const string url = @"https://secure.softwarekey.com/solo/customers/License.aspx?LicenseID={0}&ActivationPassword={1}";

      // The values are inserted without URL encoding.
      return string.Format(url, licenseId, activationPassword);
    }

    protected override LicenseStatus ValidateLicenseInternal(SoftwareKeyReadOnlyLicense license)
    {

      try
      {

        // When the caller passes null, the stored license is loaded here.
        license ??= GetLicense();

        if (!license.Validate())
        {

          // An unmapped error, or one mapping to a state that counts as active, is replaced by
          // Inactive_NoLicense.
          if (!license.TryGetErrorState(out LicenseState errorState) || errorState.IsActive())
            errorState = LicenseState.Inactive_NoLicense;

          return new LicenseStatus(this, errorState, GetDiagnosticCode(license));
        }

        var expirationDateUtc = license.EffectiveEndDate;
        // DateTime.MinValue marks a license with no end date, so the clock check below is skipped.
        var expires = license.EffectiveEndDate != DateTime.MinValue;
        // A future date still in force passes; dates more than a day past are reported as a clock
        // problem.
        if (expires && license.EffectiveEndDate < DateTime.Now.AddDays(-1))
          return new LicenseStatus(this, LicenseState.Inactive_SystemTimeInvalid, GetDiagnosticCode(license));

        var state = LicenseState.Activated;
        // The type label joins product and option names with a space, for example product "App"
        // and option "Pro" give "App Pro".
        var licenseType = license.Product.ProductName + " " + license.ProductOption.OptionName;
        var installationId = license.InstallationID;
        var licenseId = license.LicenseID;
        var licenseKey = licenseId == default ? "N/A" : MaskLicenseKey(licenseId.ToString());

        // A refresh warning is added as a flag next to Activated, so the license stays active.
        if (license.IsRefreshLicenseRequireWarningDue(out _))
          state |= LicenseState.Activated_WithinOfflineWarningPeriod;

        // This check is independent of the refresh warning, so both warning flags can be set at
        // once.
        if (license.IsTimeLimitedWarningRequired())
          state |= LicenseState.Activated_WithinExpiredWarningPeriod;

        return new LicenseStatus(this, state, licenseKey, licenseType, expirationDateUtc, installationId, null, null, null, null,
          GetDiagnosticCode(license), null);
      }
      catch (Exception ex)
      {
        Log.Warning($"License validation exception: {ex.Message}", LogAspect.Exception,
          details: ex.ToString());
        // The license may still be null here when loading it threw before assignment.
        var diagnosticCode = GetDiagnosticCode(license);
        var systemMessage = ex.ToString();
        return new LicenseStatus(this, LicenseState.Inactive_NoLicense, diagnosticCode, systemMessage);
      }
    }

    /// <summary>
    /// Deactivates with the licensing service online; the license files are removed only when that
    /// succeeds.
    /// </summary>
    public override LicenseStatus Deactivate()
    {
      SoftwareKeyReadOnlyLicense license = null;
      var diagnosticCode = default(string);
      var systemMessage = default(string);

      try
      {

        license = GetLicense();
        // On false the license files are kept, and the diagnostic code is recorded for the Unknown
        // status below.
        if (license.DeactivateOnline())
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

        // With no recorded license error, the exception message stands in as the diagnostic code.
        if (string.IsNullOrWhiteSpace(diagnosticCode))
          diagnosticCode = ex.Message;
      }

      // Reached both when online deactivation returned false and when it threw.
      return new LicenseStatus(this, LicenseState.Unknown, diagnosticCode, systemMessage);
    }

    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
      SoftwareKeyReadOnlyLicense license = null;
      try
      {
        var licenseKey = param.Password;
        // Invalid parameters return a status here, while the offline provider throws for the same
        // input.
        if (!int.TryParse(param.LicenseKey, out var licenseId) || string.IsNullOrWhiteSpace(licenseKey))
          return new LicenseStatus(this, LicenseState.Inactive_KeyOrPasswordInvalid);

        // The throw is caught below, so the caller receives a status rather than an exception.
        if (param.Method != LicenseActivationMethod.SoloOnline)
          throw new ArgumentException("This provider is unable to process offline activation.");

        license = GetLicense();

        var licenseStatus = ValidateLicense();

        // The raw parameter text is compared, not the parsed number: a key "0042" parses to 42,
        // but "42" != "0042", so it is not seen as already active and activation continues.
        if (licenseStatus.IsActive() && license.LicenseID.ToString() == param.LicenseKey)
        {
          Log.Info($"Solo license already activated: {MaskLicenseKey(param.LicenseKey)}", LogAspect.Exception);
          return licenseStatus;
        }

        // Clears the previous activation through the service before the new ID is activated.
        Deactivate();

        // Deactivate may have deleted the license files, so a new object is loaded.
        license = GetLicense();

        // The parsed numeric ID and the password go to the service.
        var activated = license.ActivateOnline(licenseId, licenseKey);

        var diagnosticCode = GetDiagnosticCode(license);

        if (!activated)
          return new LicenseStatus(this, license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Inactive_NoLicense, diagnosticCode);

        // Validation runs again so the returned status reflects the newly written license,
        // including warning flags.
        licenseStatus = ValidateLicense();

        license = GetLicense();
        diagnosticCode = GetDiagnosticCode(license);

        return licenseStatus;
      }
      catch (Exception ex)
      {
        // The license is null when the exception came before it was loaded, and the condition then
        // falls back to Inactive_NoLicense.
        var diagnosticCode = GetDiagnosticCode(license);
        var systemMessage = ex.ToString();
        return new LicenseStatus(this,
          license != null && license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Inactive_NoLicense,
          diagnosticCode, systemMessage);
      }
    }

    protected override SoftwareKeyReadOnlyLicense CreateLicense(string path)
    {
      return new SoftwareKeyReadOnlyLicense(path);
    }

    /// <summary>
    /// This name differs from the offline provider's "License.lfxt".
    /// </summary>
    protected override string LicenseFilename => "License.lfx";
  }
}
