using System.Collections.Generic;

namespace OblaRo.Licensing
{
    /// <summary>
    /// What the user gave to activate a license: the method and, as the method needs them, a
    /// name, a key and password, offline request/response codes or a license file.
    /// </summary>
    public class LicenseActivationParameters : ILicenseActivationParameters
    {
        public LicenseActivationParameters(LicenseActivationMethod method, string name, string licenseKey, string password,
            IReadOnlyList<string>? offlineRequestCodes, IReadOnlyList<string>? offlineResponseCodes, string licenseFilePath)
        {
            Method = method;
            Name = name;
            LicenseKey = licenseKey;
            Password = password;
            OfflineRequestCodes = offlineRequestCodes!;
            OfflineResponseCodes = offlineResponseCodes!;
            LicenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// Emergency activation takes no key; the emergency provider decides whether it is allowed.
        /// </summary>
        public static LicenseActivationParameters Emergency()
            => new LicenseActivationParameters(LicenseActivationMethod.Emergency, null!, null!, null!, null, null, null!);

        /// <summary>
        /// Activation by phone: the key and password with the request codes read out and the
        /// response codes given back.
        /// </summary>
        public static LicenseActivationParameters Phone(string licenseKey, string password,
            IReadOnlyList<string> offlineRequestCodes, IReadOnlyList<string> offlineResponseCodes)
            => new LicenseActivationParameters(LicenseActivationMethod.SoloOfflineCodes, null!, licenseKey, password,
                offlineRequestCodes, offlineResponseCodes, null!);

        public LicenseActivationMethod Method { get; }
        public string Name { get; }
        public string LicenseKey { get; }
        public string Password { get; }
        public string LicenseFilePath { get; }
        public IReadOnlyList<string> OfflineRequestCodes { get; }
        public IReadOnlyList<string> OfflineResponseCodes { get; }
    }
}
