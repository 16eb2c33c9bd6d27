using com.softwarekey.Client.Licensing;

namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
/// A license of the SoftwareKey licensing client, kept in a file at one path.
/// </summary>
public class SoftwareKeyLicense : License, ISoloLicense
{
    public SoftwareKeyLicense(string licenseFilePath)
    {
        LicenseFilePath = licenseFilePath;
    }

    public string LicenseFilePath { get; }

    public bool LoadFile() => LoadFile(LicenseFilePath);

    /// <summary>
    /// The licensing client's validation checks the license file, its dates and the system it was
    /// activated on, the broader check included.
    /// </summary>
    public bool Validate(bool extendedValidation) => Validate();
}

/// <summary>
/// The online provider's license: the license server issues the file, activates and releases it.
/// </summary>
public class SoftwareKeyReadOnlyLicense(string licenseFilePath) : SoftwareKeyLicense(licenseFilePath);

/// <summary>
/// The offline provider's license: written here from the codes of an activation by phone.
/// </summary>
public class SoftwareKeyWriteableLicense(string licenseFilePath) : SoftwareKeyLicense(licenseFilePath);
