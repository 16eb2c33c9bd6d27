using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.Licensing;

/// <summary>
/// A license provider whose license scheme this build does not hold: it finds no license and
/// activates none, so nothing passes the license check through it.
/// </summary>
public abstract class UnavailableLicenseProvider : LicenseProvider
{
    protected UnavailableLicenseProvider(ISystemInfo systemInfo, ILicenseService licenseService, LicenseActivationMethod method)
        : base(systemInfo, licenseService)
    {
        SupportedActivationMethods = new[] { method };
    }

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }

    public override LicenseStatus ValidateLicense() => new(this, LicenseState.Inactive_NoLicense);

    public override LicenseStatus Activate(LicenseActivationParameters param)
        => new(this, LicenseState.Inactive_Other, diagnosticMessage: $"{ProviderName} is not available.");

    public override LicenseStatus Deactivate() => new(this, LicenseState.Inactive_NoLicense);

    public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
    {
        isExpired = false;
        return new Dictionary<string, string> { { KeyCaption, "Not Licensed." } };
    }
}

/// <summary>
/// Licenses by licensee name and license key.
/// </summary>
public class Oc30NameKeyLicenseProvider : UnavailableLicenseProvider
{
    public Oc30NameKeyLicenseProvider(ISystemInfo systemInfo, ISecureStorageService storage, ILicenseService licenseService)
        : base(systemInfo, licenseService, LicenseActivationMethod.Oc30Key)
    {
        ProviderName = "Name and Key License Provider";
        IsNameRequired = true;
        IsKeyRequired = true;
    }
}

/// <summary>
/// Licenses by licensee email address and license key.
/// </summary>
public class Oc30EmailKeyLicenseProvider : UnavailableLicenseProvider
{
    public Oc30EmailKeyLicenseProvider(ISystemInfo systemInfo, ISecureStorageService storage, ILicenseService licenseService)
        : base(systemInfo, licenseService, LicenseActivationMethod.Oc30Key)
    {
        ProviderName = "Email and Key License Provider";
        NameCaption = "Email";
        IsNameRequired = true;
        IsKeyRequired = true;
    }
}

/// <summary>
/// The emergency activation offered while the license server cannot be reached.
/// </summary>
public class OverrideLicenseProvider : UnavailableLicenseProvider
{
    public OverrideLicenseProvider(ISystemInfo systemInfo, ISecureStorageService storage, ILicenseService licenseService)
        : base(systemInfo, licenseService, LicenseActivationMethod.Emergency)
    {
        ProviderName = "Emergency License Provider";
    }
}
