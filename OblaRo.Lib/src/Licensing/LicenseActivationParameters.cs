using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Licensing
{
    /// <summary>
    /// What the user gave to activate a license: the method, and the name, key, password, license
    /// file or offline codes it needs. default(LicenseActivationParameters) is "no activation"
    /// (method None).
    /// </summary>
    public readonly struct LicenseActivationParameters : ILicenseActivationParameters, IEquatable<LicenseActivationParameters>
    {
        public LicenseActivationParameters(LicenseActivationMethod method, string name, string licenseKey, string password,
            IReadOnlyList<string>? offlineRequestCodes, IReadOnlyList<string>? offlineResponseCodes, string licenseFilePath)
        {
            Method = method;
            Name = name;
            LicenseKey = licenseKey;
            Password = password;
            OfflineRequestCodes = offlineRequestCodes ?? Array.Empty<string>();
            OfflineResponseCodes = offlineResponseCodes ?? Array.Empty<string>();
            LicenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// Parameters for an emergency activation, which needs nothing entered.
        /// </summary>
        public static LicenseActivationParameters Emergency() =>
            new(LicenseActivationMethod.Emergency, string.Empty, string.Empty, string.Empty, null, null, string.Empty);

        /// <summary>
        /// Parameters for an offline (phone) activation, which exchanges request codes for
        /// response codes.
        /// </summary>
        public static LicenseActivationParameters Phone(string licenseKey, string password, IReadOnlyList<string> requestCodes, IReadOnlyList<string> responseCodes) =>
            new(LicenseActivationMethod.SoloOfflineCodes, string.Empty, licenseKey, password, requestCodes, responseCodes, string.Empty);

        public LicenseActivationMethod Method { get; }

        public string Name { get; }

        public string LicenseKey { get; }

        public string Password { get; }

        public string LicenseFilePath { get; }

        public IReadOnlyList<string> OfflineRequestCodes { get; }

        public IReadOnlyList<string> OfflineResponseCodes { get; }

        /// <summary>
        /// True when <paramref name="value"/> differs from these parameters.
        /// </summary>
        public bool IsChanging(LicenseActivationParameters value) => !Equals(value);

        public bool Equals(LicenseActivationParameters other) =>
            Method == other.Method && Name == other.Name && LicenseKey == other.LicenseKey && Password == other.Password &&
            LicenseFilePath == other.LicenseFilePath &&
            (OfflineRequestCodes ?? Array.Empty<string>()).SequenceEqual(other.OfflineRequestCodes ?? Array.Empty<string>()) &&
            (OfflineResponseCodes ?? Array.Empty<string>()).SequenceEqual(other.OfflineResponseCodes ?? Array.Empty<string>());

        public override bool Equals(object? obj) => obj is LicenseActivationParameters other && Equals(other);

        public override int GetHashCode() => ((int)Method * 397) ^ (LicenseKey?.GetHashCode() ?? 0);

        public static bool operator ==(LicenseActivationParameters left, LicenseActivationParameters right) => left.Equals(right);

        public static bool operator !=(LicenseActivationParameters left, LicenseActivationParameters right) => !left.Equals(right);
    }
}
