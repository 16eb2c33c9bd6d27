using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Licensing
{
    /// <summary>
    /// Base of the license providers: one way of activating and validating a license. Subclasses
    /// set the captions and requirements their activation form shows.
    /// </summary>
    public abstract class LicenseProvider : ILicenseProviderInfo
    {
        protected LicenseProvider(ISystemInfo systemInfo, ILicenseService licenseService)
        {
            SystemInfo = systemInfo;
            LicenseService = licenseService;
        }

        public abstract IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }

        public abstract LicenseStatus ValidateLicense();

        public abstract LicenseStatus Activate(LicenseActivationParameters param);

        public abstract LicenseStatus Deactivate();

        public abstract Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired);

        /// <summary>
        /// Only providers that activate with offline codes make request codes.
        /// </summary>
        public virtual IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
            => throw new NotSupportedException($"{ProviderName} does not activate with offline codes.");

        /// <summary>
        /// Only providers with <see cref="HasManageLicensesUrl"/> have a license management page.
        /// </summary>
        public virtual string GetManageLicensesUrl(ILicenseActivationParameters license)
            => throw new NotSupportedException($"{ProviderName} has no license management page.");

        /// <summary>
        /// Only providers that keep the key and password they were activated with can give them.
        /// </summary>
        public virtual bool TryGetActivationParameters(out LicenseActivationParameters param)
        {
            param = default;
            return false;
        }

        /// <summary>
        /// Only providers whose license server lists activations can give or release them.
        /// </summary>
        public virtual Task<IReadOnlyList<LicenseActivation>> GetActivations(ILicenseActivationParameters param)
            => throw new NotSupportedException($"{ProviderName} does not list license activations.");

        public virtual Task Deactivate(ILicenseActivationParameters param, string installationId)
            => throw new NotSupportedException($"{ProviderName} does not release remote license activations.");

        /// <summary>
        /// Shows only the last four characters, e.g. "123456789" gives "*****6789".
        /// </summary>
        public string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
                return licenseKey;

            const int visible = 4;
            var hidden = Math.Max(0, licenseKey.Length - visible);
            return new string('*', hidden) + licenseKey.Substring(hidden);
        }

        public override string ToString() => ProviderName;

        protected ISystemInfo SystemInfo { get; }

        protected ILicenseService LicenseService { get; }

        public string ProviderName { get; protected set; } = string.Empty;

        public bool IsNameRequired { get; protected set; }

        public bool IsKeyRequired { get; protected set; }

        public bool IsPasswordRequired { get; protected set; }

        public bool IsFileRequired { get; protected set; }

        public bool IsOfflineCodesRequired { get; protected set; }

        public string KeyCaption { get; protected set; } = "License Key";

        public string NameCaption { get; protected set; } = "Name";

        public string PasswordCaption { get; protected set; } = "Password";

        public string OfflineCodesCaption { get; protected set; } = "Activation Codes";

        public string FileCaption { get; protected set; } = "License File";

        public bool HasManageLicensesUrl { get; protected set; }

        public bool HasLocalLicenseManagement { get; protected set; }

        /// <summary>
        /// Providers that keep their license in a file name it; the others keep none.
        /// </summary>
        public virtual string LicenseFileName => string.Empty;
    }
}
