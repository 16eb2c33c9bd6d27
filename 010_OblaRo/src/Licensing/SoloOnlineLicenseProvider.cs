using OblaRo.IO;
using OblaRo.Licensing.SoftwareKey;
using OblaRo.Services;

namespace OblaRo.Licensing;

/// <summary>
/// Activates a license ID and activation password online with the license server, which hands
/// back the license file.
/// </summary>
public class SoloOnlineLicenseProvider : SoloLicenseProvider<SoftwareKeyLicense>
{
    public SoloOnlineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
        : base(systemInfo, paths, licenseService)
    {
        ProviderName = "Online License Provider";
    }

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }
        = new[] { LicenseActivationMethod.SoloOnline };

    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
        if (param.Method != LicenseActivationMethod.SoloOnline)
            throw new ArgumentException("This provider is unable to process offline activation.");

        if (!int.TryParse(param.LicenseKey, out var licenseId) || string.IsNullOrWhiteSpace(param.Password))
            return new LicenseStatus(this, LicenseState.Inactive_KeyOrPasswordInvalid);

        // Activating the ID that is already active returns the current status.
        var current = GetLatestLicense();
        if (current is not null && current.LicenseID == licenseId)
        {
            var status = ValidateLicense();
            if (status.IsActive())
                return status;
        }

        var license = CreateLicense(LicenseFilePaths[0]);
        if (!license.ActivateOnline(licenseId, param.Password))
            return new LicenseStatus(this, GetErrorState(license), GetDiagnosticCode(license));

        SyncLicenseFiles(license);
        return ValidateLicense();
    }

    /// <summary>
    /// Releases the activation with the license server; the license files are removed only when
    /// that succeeds.
    /// </summary>
    public override LicenseStatus Deactivate()
    {
        var license = GetLatestLicense();
        if (license is null)
            return new LicenseStatus(this, LicenseState.Inactive_NoLicense);

        if (!license.DeactivateOnline())
            return new LicenseStatus(this, GetErrorState(license), GetDiagnosticCode(license));

        DeleteLicenseFiles();
        return new LicenseStatus(this, LicenseState.Inactive_NoLicense);
    }

    protected override LicenseStatus ValidateLicenseInternal(SoftwareKeyLicense? license)
    {
        if (license is null)
            return new LicenseStatus(this, LicenseState.Inactive_NoLicense);

        if (!license.Validate(true))
            return new LicenseStatus(this, GetErrorState(license), GetDiagnosticCode(license));

        // An end date more than a day in the past, after the license passed validation, is
        // reported as a wrong system clock rather than as expiry.
        var expires = license.EffectiveEndDate != DateTime.MinValue;
        if (expires && license.EffectiveEndDate < DateTime.Now.AddDays(-1))
            return new LicenseStatus(this, LicenseState.Inactive_SystemTimeInvalid, GetDiagnosticCode(license));

        return new LicenseStatus(this, LicenseState.Activated, MaskLicenseKey(license.LicenseID.ToString()), null,
            expires ? license.EffectiveEndDate : null, license.InstallationID, null, null, null, null,
            GetDiagnosticCode(license), null);
    }

    protected override SoftwareKeyLicense CreateLicense(string path) => new(path);

    protected override string LicenseFilename => "License.lfx";
}
