using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.Licensing
{
    /// <summary>
    /// Activates, validates and deactivates the license, and records whether the EULA was accepted.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// extendedValidation performs the full check; pass false to request a lighter one.
        /// </summary>
        Task Validate(bool extendedValidation = true);
        
        Task Activate(LicenseActivationParameters license);

        Task Deactivate();

        Task AcceptEula();

        Task DeclineEula();

        /// <summary>
        /// responseCodeCount gives the number of response codes the user must enter.
        /// </summary>
        IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount);

        ILicenseProviderInfo OfflineProvider { get; }

        ILicenseProviderInfo DefaultProvider { get; }

        /// <summary>
        /// Gets the first provider from the configured license providers that is able to support the specified activation method.
        /// </summary>
        ILicenseProviderInfo GetFirstProvider(LicenseActivationMethod activationMethod);

        ProxySettings Proxy { get; }

        LicenseStatus Status { get; }

        string ActivateByPhoneNumber { get; }

        string PurchaseUrl { get; }

        /// <summary>
        /// The duration of time that OblaRo can continue to run while unable to validate with the license servers.
        /// </summary>
        TimeSpan OfflineGracePeriod { get; }
        
        /// <summary>
        /// The duration of time that OblaRo can continue to run after the license has expired.
        /// </summary>
        TimeSpan ExpirationGracePeriod { get; }

        /// <summary>
        /// Emergency activation is a separate method; these report whether it is active or can be
        /// used.
        /// </summary>
        bool IsEmergencyActivationInUse { get; }

        bool IsEmergencyActivationAvailable { get; }
    }
}
