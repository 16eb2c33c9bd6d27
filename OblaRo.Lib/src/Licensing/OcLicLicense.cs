using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Licensing
{
    /// <summary>
    /// A signed license file (.oclic). The file holds two lines: the license (JSON, base64) and
    /// its RSA signature (SHA-256, PKCS#1 v1.5, base64). <see cref="Load"/> accepts the file only
    /// when the signature matches the key given; <see cref="Validate"/> then checks what it says.
    /// </summary>
    public class OcLicLicense
    {
        /// <summary>
        /// The only license file version this build reads.
        /// </summary>
        public const int SupportedVersion = 1;

        /// <summary>
        /// Reads the file and checks its signature with the public key; throws a
        /// <see cref="LicenseException"/> (invalid file) when the file is not a license signed with
        /// the matching private key.
        /// </summary>
        public void Load(string path, RSA rsa)
        {
            var lines = File.ReadAllText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length != 2)
                throw new LicenseException(LicenseState.Flag_IsLicenseFileInvalid);

            byte[] payload, signature;
            try
            {
                payload = Convert.FromBase64String(lines[0].Trim());
                signature = Convert.FromBase64String(lines[1].Trim());
            }
            catch (FormatException x)
            {
                throw new LicenseException(LicenseState.Flag_IsLicenseFileInvalid, x);
            }

            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new LicenseException(LicenseState.Flag_IsLicenseFileInvalid);

            try
            {
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                Version = root.GetProperty(nameof(Version)).GetInt32();
                Name = GetString(root, nameof(Name));
                Email = GetString(root, nameof(Email));
                Organization = GetString(root, nameof(Organization));
                OrganizationCaption = GetString(root, nameof(OrganizationCaption)) is { Length: > 0 } caption
                    ? caption
                    : nameof(Organization);
                Sku = new Sku(GetString(root, "SkuName"), root.GetProperty("SkuCode").GetInt32());
                IssuedOn = root.GetProperty(nameof(IssuedOn)).GetDateTime();
                ExpiresOn = root.TryGetProperty(nameof(ExpiresOn), out var expires) && expires.ValueKind != JsonValueKind.Null
                    ? expires.GetDateTime()
                    : DateTime.MaxValue;
            }
            catch (Exception x) when (x is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new LicenseException(LicenseState.Flag_IsLicenseFileInvalid, x);
            }
        }

        /// <summary>
        /// Throws a <see cref="LicenseException"/> naming the first thing that keeps the loaded
        /// license from being used here: its file version, missing licensee, an issue date in the
        /// future, another edition, or its expiry.
        /// </summary>
        public void Validate()
        {
            if (Version != SupportedVersion)
                throw new LicenseException(LicenseState.Flag_IsLicenseFileVersionUnsupported);

            if (string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Organization))
                throw new LicenseException(LicenseState.Flag_IsCustomerInfoInvalid);

            if (IssuedOn > DateTime.Now)
                throw new LicenseException(LicenseState.Flag_IsPremature);

            if (Sku.Code != Globals.Sku.Code)
                throw new LicenseException(LicenseState.Flag_IsSkuMismatch);

            if (ExpiresOn < DateTime.Now)
                throw new LicenseException(LicenseState.Flag_IsExpired);
        }

        private static string GetString(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;

        public int Version { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public string Email { get; private set; } = string.Empty;
        public string Organization { get; private set; } = string.Empty;
        public string OrganizationCaption { get; private set; } = string.Empty;
        public Sku Sku { get; private set; }
        public DateTime IssuedOn { get; private set; }
        public DateTime ExpiresOn { get; private set; }

        /// <summary>
        /// What the license says, for the log.
        /// </summary>
        public string Metadata =>
            $"{Name} <{Email}>, {OrganizationCaption}: {Organization}, {Sku}, issued {IssuedOn:d}, expires {ExpiresOn:d}";
    }
}
