using com.softwarekey.Client.Compatibility.ProtectionPLUS4;
using OblaRo.IO;
using OblaRo.Licensing.SoftwareKey;
using OblaRo.Services;

namespace OblaRo.Licensing;

/// <summary>
/// Activates a license ID and activation password by phone: the user reads two request codes to
/// the licensing staff and enters the two response codes they give back.
/// </summary>
public class SoloOfflineLicenseProvider : SoloLicenseProvider<SoftwareKeyLicense>
{
    public SoloOfflineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
        : base(systemInfo, paths, licenseService)
    {
        ProviderName = "Offline License Provider";
        IsOfflineCodesRequired = true;
    }

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }
        = new[] { LicenseActivationMethod.SoloOfflineCodes };

    /// <summary>
    /// Offline activation needs a numeric license ID, a password, and exactly two numeric request
    /// codes and two numeric response codes; anything else ends as not activated.
    /// </summary>
    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
        if (param.Method != LicenseActivationMethod.SoloOfflineCodes)
            throw new ArgumentException("This provider is unable to process online activation.");

        if (!int.TryParse(param.LicenseKey, out var licenseId) || string.IsNullOrWhiteSpace(param.Password))
            return new LicenseStatus(this, LicenseState.Inactive_KeyOrPasswordInvalid);

        var requestCodes = param.OfflineRequestCodes;
        var responseCodes = param.OfflineResponseCodes;
        if (requestCodes.Count != 2 || responseCodes.Count != 2
            || !int.TryParse(requestCodes[0], out var requestCode1) || !int.TryParse(requestCodes[1], out var requestCode2)
            || !int.TryParse(responseCodes[0], out var responseCode1) || !int.TryParse(responseCodes[1], out var responseCode2))
            return new LicenseStatus(this, LicenseState.Inactive_OfflineCodeInvalid);

        // Any existing license is removed first, so activation starts from a clean license.
        DeleteLicenseFiles();

        var license = CreateLicense(LicenseFilePaths[0]);
        if (!license.Activate(licenseId, param.Password, requestCode1, requestCode2, responseCode1, responseCode2))
            return new LicenseStatus(this, LicenseState.Inactive_OfflineCodeInvalid, GetDiagnosticCode(license));

        SyncLicenseFiles(license);
        return ValidateLicense();
    }

    public override LicenseStatus Deactivate()
    {
        DeleteLicenseFiles();
        return new LicenseStatus(this, LicenseState.Inactive_NoLicense);
    }

    /// <summary>
    /// Makes the two request codes the user reads out; two response codes are expected back.
    /// </summary>
    public override IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
    {
        var code1 = PLUS4Methods.GenerateUserCode1Value();
        var code2 = PLUS4Methods.GenerateUserCode2Value();
        responseCodeCount = 2;
        return new[] { code1.ToString(), code2.ToString() };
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

        // A license ID of 0 means no ID is known, so "N/A" is shown instead of a masked key.
        var licenseKey = license.LicenseID == 0 ? "N/A" : MaskLicenseKey(license.LicenseID.ToString());
        return new LicenseStatus(this, LicenseState.Activated, licenseKey, "Temporary Activation",
            expires ? license.EffectiveEndDate : null, null, null, null, null, null,
            GetDiagnosticCode(license), null);
    }

    protected override SoftwareKeyLicense CreateLicense(string path) => new(path);

    protected override string LicenseFilename => "License.lfxt";
}
