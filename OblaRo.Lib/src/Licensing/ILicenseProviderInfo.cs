using OblaRo.Web.Contracts.Auth;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.Licensing
{
    /// <summary>
    /// Provides design-time view-model definition of a license provider's capabilities for use during license activation.
    /// </summary> 
    public interface ILicenseProviderInfo
    {
        /// <summary>
        /// Describes what a provider needs from the user, so the activation form can show or hide
        /// fields.
        /// </summary>
        string ProviderName { get; }

        bool IsNameRequired { get; }

        bool IsKeyRequired { get; }

        bool IsPasswordRequired { get; }

        bool IsFileRequired { get; }

        bool IsOfflineCodesRequired { get; }

        string KeyCaption { get; }

        string NameCaption { get; }

        string PasswordCaption { get; }

        string OfflineCodesCaption { get; }

        string FileCaption { get; }

        bool HasManageLicensesUrl { get; }

        bool HasLocalLicenseManagement { get; }

        /// <summary>
        /// The name of the file the provider keeps its license in; empty for providers that keep
        /// no license file.
        /// </summary>
        string LicenseFileName { get; }

        IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }

        /// <summary>
        /// Returns label/value pairs for display and reports whether the license has expired.
        /// </summary>
        Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired);

        /// <summary>
        /// Gets a URL with the license key embedded that links directly to the license management pages on the provider's website.
        /// </summary>
        string GetManageLicensesUrl(ILicenseActivationParameters license);
        
        /// <summary>
        /// Hides most of a license key before it is shown on screen.
        /// </summary>
        string MaskLicenseKey(string licenseKey);

        /// <summary>
        /// Gets the license parameters for activation.
        /// </summary>
        bool TryGetActivationParameters(out LicenseActivationParameters param);

        /// <summary>
        /// Gets a list of all active installation Ids for a given <see cref="ILicenseActivationParameters"/> activation key.
        /// </summary>
        Task<IReadOnlyList<LicenseActivation>> GetActivations(ILicenseActivationParameters param);
        
        /// <summary>
        /// Releases the activation held by the given installation ID.
        /// </summary>
        Task Deactivate(ILicenseActivationParameters param, string installationId);
    }
}
