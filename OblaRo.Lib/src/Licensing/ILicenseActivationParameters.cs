/*
 * The inputs used to activate a license: the method, name, key, password, license file path, and
 * the offline request and response codes.
 */
using System.Collections.Generic;

namespace OblaRo.Licensing
{
    public interface ILicenseActivationParameters
    {
        LicenseActivationMethod Method { get; }
        string Name { get; }
        string LicenseKey { get; }
        string Password { get; }
        string LicenseFilePath { get; }

        IReadOnlyList<string> OfflineRequestCodes { get; }
        IReadOnlyList<string> OfflineResponseCodes { get; }
    }
}
