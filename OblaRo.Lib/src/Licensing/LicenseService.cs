/*
 * Coordinates licensing for the application. The constructor builds an ordered list of license
 * providers from the enabled features. Validate, Activate, Deactivate and DeclineEula each run
 * their internal method through a token from one shared work operation. Validation walks the
 * providers in order, takes the first active status and otherwise remembers the first meaningful
 * invalid one. Activation asks the chosen provider and, when the license server is unavailable,
 * may offer an emergency activation. Each change to Status sends a status-changed message, and the
 * last active activation is kept in secure storage under a fixed key, which also drives the
 * emergency-activation flags.
 */
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Net;
using OblaRo.Web;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace OblaRo.Licensing
{
    /// <summary>
    /// Registered as a single instance behind ILicenseService, so the cached default status, the
    /// current Status and the emergency flags are shared by everyone who resolves the service.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILicenseService))]
    public class LicenseService : ServiceBase, ILicenseService
    {
        protected const string OblaroPurchaseUrl = "http://www.vendor.example";
        protected const string OblaroPurchasePhone = "(555) 010-0100 option 2";

        /// <summary>
        /// Validate, Activate, Deactivate and DeclineEula each create a token from this one
        /// operation; AcceptEula does not use it.
        /// </summary>
        private readonly WorkOperation _licenseOp;
        /// <summary>
        /// Built lazily by DefaultStatus from DefaultProvider and reused after that; it is null
        /// until the first read.
        /// </summary>
        private LicenseStatus? _defaultStatus;
        /// <summary>
        /// While this is null, the Status getter returns DefaultStatus.
        /// </summary>
        private LicenseStatus? _status;
        private bool _isEmergencyActivationInUse = false;
        private bool _isEmergencyActivationAvailable = false;


        public LicenseService(ISecureStorageService storage, IWorkList workList, ISystemInfo systemInfo, IPaths paths,
            INavigationService navigationService, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            SecureStorage = storage;
            NavigationService = navigationService;
            _licenseOp = new WorkOperation("Licensing operation", workList);

            // Insertion order is the search order for GetFirstProvider, GetProvider,
            // GetActiveProvider and ValidateInternal. When several providers support the same
            // method, or several validate as active, the one added earlier wins.
            var providers = new List<LicenseProvider>();

            if (Globals.HasFeature(Feature.Licensing_Provider_OcLic))
            {
                providers.Add(new OcLicFileLicenseProvider(systemInfo, paths, this));
            }
            if (Globals.HasFeature(Feature.Licensing_Provider_Oc30NameKey))
            {
                providers.Add(new Oc30NameKeyLicenseProvider(systemInfo, storage, this));
            }
            if (Globals.HasFeature(Feature.Licensing_Provider_Oc30EmailKey))
            {
                providers.Add(new Oc30EmailKeyLicenseProvider(systemInfo, storage, this));
            }
            if (Globals.HasFeature(Feature.Licensing_Provider_SoloOffline))
            {
                providers.Add(new SoloOfflineLicenseProvider(systemInfo, paths, this));
            }
            if (Globals.HasFeature(Feature.Licensing_Provider_SoloOnline))
            {
                providers.Add(new SoloOnlineLicenseProvider(systemInfo, paths, this));
            }
            if (Globals.HasFeature(Feature.Licensing_Provider_OfflineEmergency))
            {
                // Added last, so during validation it is tried only after every other enabled
                // provider.
                providers.Add(new OverrideLicenseProvider(systemInfo, storage, this));
            }

            Providers = providers;
        }


        // LicenseService implementation...
        public ProxySettings Proxy { get; } = new ProxySettings();

        /// <summary>
        /// With a zero grace period, ValidateExpiry never takes its within-grace branch: any expiry
        /// earlier than now is also earlier than now minus zero.
        /// </summary>
        public TimeSpan OfflineGracePeriod { get; } = TimeSpan.FromDays(0);
        public TimeSpan ExpirationGracePeriod { get; } = TimeSpan.FromDays(0);

        public virtual IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
        {            
            // Set to 0 first, so it stays 0 when no provider supports offline codes; in that case
            // an empty array is returned instead of null.
            responseCodeCount = 0;

            return GetFirstProvider(LicenseActivationMethod.SoloOfflineCodes)?.GetOfflineRequestCodes(out responseCodeCount) 
                ?? Array.Empty<string>();
        }

        /// <summary>
        /// Sets the EULA flag, publishes the result through the Status setter, then persists it.
        /// SaveLicenseActivation guards that the status is active, so this path expects an active
        /// license.
        /// </summary>
        public Task AcceptEula()
        {
            var status = (Status = Status.SetEulaAccepted(true));
            SaveLicenseActivation(status);

            return Task.CompletedTask;
        }
        /// <summary>
        /// The declined status is computed from Status before deactivation and assigned afterwards.
        /// It therefore overwrites whatever status DeactivateInternal set.
        /// </summary>
        public async Task DeclineEula() 
        {
            var status = Status.SetEulaAccepted(false);

            using (var token = _licenseOp.CreateToken())
            {
                // NOTE: deactivation is triggered when EULA is declined.
                await token.Run(true, DeactivateInternal);
            }

            Status = status;
        }
        /// <summary>
        /// ValidateInternal writes Status in its finally block on every path, so each validation
        /// publishes a status even when it fails.
        /// </summary>
        public async Task Validate(bool extendedValidation = true)
        {
            using (var token = _licenseOp.CreateToken())
            {
                // Note: badly-licensed installs should not writing during bootstrapping
                // Consider keeping license status in memory and then saving to disk
                // via a LicenseStatusChangedMessage observer.
               
                await token.Run(s => ValidateInternal(extendedValidation, false, s));
            }
        }
        public async Task Activate(LicenseActivationParameters license)
        {
            using (var token = _licenseOp.CreateToken())
            {
                await token.Run(license, ActivateInternal);
            }
        }
        /// <summary>
        /// Deactivates the provider that owns the current status, falling back to DefaultProvider
        /// (see GetActiveProvider).
        /// </summary>
        public async Task Deactivate()
        {
            using (var token = _licenseOp.CreateToken())
            {
                await token.Run(false, DeactivateInternal);
            }
        }

       

        #region Licensing operations...
        /// <summary>
        /// Example: providers A (not found), B (expired), C (active) return C. Providers A (not
        /// found), B (expired), C (expired) return B, because only the first invalid status is
        /// kept. Statuses from the first emergency provider are never kept as the invalid result.
        /// If nothing qualifies, the Unknown default is turned into Flag_IsNotFound in the finally
        /// block.
        /// </summary>
        protected LicenseStatus ValidateInternal(bool extendedValidation, bool doNotUpdateLicenseStatus, IExecutionStatus s)
        {
            var status = DefaultStatus;
            var firstInvalideStatus = DefaultStatus;

            try
            {
                // Runs before the loop, while Status still holds the previous value, because the
                // availability flag depends on whether that status is active.
                CheckEmergencyActivationStatus();

                foreach (var p in GetProviders())
                {
                    try
                    {
                        status = p.ValidateLicense();
                        if (status.IsActive())
                        {
                            Log.Info($"License validated by {p.ProviderName}", LogAspect.Licensing_Activation);

                            // Check if provider has changed.
                            try
                            {
                                // Writes to storage only when no activation is saved or the saved
                                // one names a different provider, so repeated validation by the
                                // same provider does not rewrite it. Storage errors are logged and
                                // do not fail validation.
                                if (!TryLoadLicenseActivation(out var activation)
                                    || activation.ProviderName != p.ProviderName)
                                {
                                    SaveLicenseActivation(status);
                                }
                            }
                            catch (Exception x)
                            {
                                Log.Handle(x, LogAspect.Licensing_Validation);
                            }

                            Globals.LicenseeName = status.Customer?.DisplayName ?? string.Empty;
                            return status;
                        }
                        else if (firstInvalideStatus.State == LicenseState.Unknown
                            && status.State != LicenseState.Flag_IsNotFound
                            && p != GetFirstProvider(LicenseActivationMethod.Emergency))
                        {
                            //~ Keep the first invalid status to return in case no active provider is found.
                            firstInvalideStatus = status;
                        }
                    }
                    catch (Exception x)
                    {
                        //~ Suppress exception because we want to try the next provider.

                        status = DefaultStatus;

                        Log.Handle(x, LogAspect.Licensing_Validation, true);
                    }
                }

                // Reached only when no provider returned an active status.
                status = firstInvalideStatus;
            }
            finally
            {
                // Unknown remains here when no invalid status was kept, or when an exception
                // escaped before the loop finished. Either way the result is reported as not
                // found.
                if (status.State == LicenseState.Unknown)
                {
                    status = status.SetState(LicenseState.Flag_IsNotFound);
                }

                // Status is assigned on every exit, including the early return of an active status
                // and an escaping exception.
                Status = status;
            }

            return status;
        }
        /// <summary>
        /// Picks the provider by the parameters' method. On success it revalidates with that same
        /// provider and adds the EULA-pending flag in memory only. On failure, if the server status
        /// reports activation as unavailable, the user is asked about the emergency fallback.
        /// Exceptions are logged, and the finally block always publishes the last computed status
        /// and logs it.
        /// </summary>
        protected async void ActivateInternal(LicenseActivationParameters license, IExecutionStatus s)
        {
            var status = DefaultStatus;
            try
            {
                Log.Info($"Begin license activation...", LogAspect.Licensing_Activation);

                var provider = GetProvider(license);
                status = provider.Activate(license);

                if (status.IsActive())
                {
                    // Validate and update license status.
                    status = provider.ValidateLicense();
                    // Display EULA after new license has been activated.
                    //  - Do not persist this flag, it is added here to display the EULA after activation.
                    status = status.AddStateFlag(LicenseState.Flag_IsEulaPending);
                }
                else if (OblaRoContext.ServerStatus.IsLicenseActivationUnavailable())
                {
                    var message =
                        $"The license can't be activated at the moment due to a problem with the license server." +
                        $"  However, you can still proceed using Emergency Activation.\r\n" +
                        $"                        \r\n" +
                        $"OblaRo will activate and be fully functional for 24 hours, then you will be required to enter your License ID and activate online.\r\n" +
                        $"\r\n" +
                        $"Do you want to continue with the 24-hour emergency activation?";

                    var dialog = NavigationService.CreateMessageDialog();
                    dialog.Configure(message, "License Activation Error", "Activate", "Cancel");
                    dialog.Icon = MessageBoxIcon.Warning;
                    dialog.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
                    // Only a Yes result triggers the emergency activation. If no emergency
                    // provider exists, the failed status from the first attempt is kept.
                    if (await dialog.ShowDialog() == DialogResult.Yes)
                    {
                        var emergencyProvider = GetProvider(LicenseActivationMethod.Emergency);
                        status = emergencyProvider?.Activate(LicenseActivationParameters.Emergency())
                            ?? status;
                    }
                }
            }
            catch (Exception x)
            {
                Log.Handle(x, LogAspect.Licensing_Activation);
            }
            finally
            {
                Status = status;
                var code = status.DiagnosticCode;
                // The state is logged as an eight-digit hex value of its flags, followed by the
                // status's diagnostic code.
                Log.Info($"License activation result: {(int)status.State:X8} ({code})", LogAspect.Licensing_Activation);
            }
        }
        /// <summary>
        /// Publishes the status returned by the active provider's Deactivate. Exceptions, including
        /// the one raised when no provider can be found, are logged, and Status is left unchanged.
        /// </summary>
        protected void DeactivateInternal(bool doNotUpdateLicenseStatus, IExecutionStatus s)
        {
            try
            {
                //*** Note: Deactivation should not touch the SecureStorage, cause deadlock! ***//

                var status = GetActiveProvider().Deactivate();
                Status = status;
            }
            catch (Exception x)
            {
                Log.Handle(x, LogAspect.Licensing_Activation);
            }
        }
        /// <summary>
        /// Virtual, so a derived service can supply an implementation; this base version always
        /// throws.
        /// </summary>
        protected virtual void DeactivateAllInternal(IExecutionStatus status)
        {
            throw new NotImplementedException("Deactivating all licenses in not supported.");
        }
        #endregion

        #region Helper methods...
        /// <summary>
        /// A null or future expiry returns true and leaves the state unchanged. A past expiry older
        /// than the grace period replaces the whole state with Flag_IsExpired and returns false.
        /// Inside the grace period it adds both expired flags to the existing state and returns
        /// true. Example: with an expiry one hour ago and zero grace, the expiry is earlier than
        /// now minus zero, so the state becomes fully expired.
        /// </summary>
        protected bool ValidateExpiry(DateTime? expiry, ref LicenseState status)
        {
            if (expiry != null
                && expiry < DateTime.Now)
            {
                if (expiry < DateTime.Now - ExpirationGracePeriod)
                {
                    // Expired.
                    status = LicenseState.Flag_IsExpired;
                    return false;
                }
                else
                {
                    // Expired but within resiliency grace period.
                    status = status | LicenseState.Flag_IsExpired | LicenseState.Flag_IsWithinExpiredGracePeriod;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets "in use" when the stored activation came from an emergency provider. Sets
        /// "available" when it came from DefaultProvider and Status is not active. Both flags are
        /// written in the finally block, so they reset to false when nothing is stored, when no
        /// emergency provider exists, or when loading throws.
        /// </summary>
        protected void CheckEmergencyActivationStatus()
        {
            var emergencyActivation = false;
            var emergencyActivationInvalid = false;

            try
            {
                // Check if software was activated with an emergency license.
                if (TryLoadLicenseActivation(out LicenseActivation act))
                {
                    var emergencyProviders = GetProviders(LicenseActivationMethod.Emergency);
                    if (emergencyProviders.Count == 0)
                    {
                        // If there are no emergency licenses configured, no need to continue.
                        return;
                    }

                    var firstProvider = DefaultProvider;

                    emergencyActivation = emergencyProviders.Any(e => e.ProviderName == act.ProviderName);
                    if (!emergencyActivation)
                    {
                        // Checked only when the stored provider is not an emergency provider.
                        emergencyActivationInvalid = firstProvider?.ProviderName == act.ProviderName;
                    }
                }
            }
            finally
            {
                IsEmergencyActivationAvailable = emergencyActivationInvalid && !Status.IsActive();
                IsEmergencyActivationInUse = emergencyActivation;
            }
        }

        protected bool TryLoadLicenseActivation(out LicenseActivation act)
        {
            return SecureStorage.TryGetObject(ActivationStorageKey, out act);
        }
        /// <summary>
        /// Stores the status with the current time under ActivationStorageKey. It then recomputes
        /// the emergency flags from the activation just stored.
        /// </summary>
        protected void SaveLicenseActivation(LicenseStatus status)
        {
            OblaRo.Guard.IsTrue(status.IsActive(), "isActive");

            var act = new LicenseActivation(status, DateTime.Now);
            SecureStorage.Set(ActivationStorageKey, act);

            CheckEmergencyActivationStatus();
        }

        /// <summary>
        /// Called by the Status setter after a change. The message send is not awaited, and its
        /// faults go to HandleFaulted under the background-operation log aspect.
        /// </summary>
        protected void OnLicenseStatusChanged()
        {
            var state = Status.State;
            Log.Info($"License status changed: {state} ({(int)state:X8})", LogAspect.Licensing_Activation);
            OblaRoContext.AppMessenger.SendAsync(new LicenseStatusChangedMessage(Status))
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected IReadOnlyList<LicenseProvider> GetProviders() => Providers;
        protected LicenseProvider? GetFirstProvider(LicenseActivationMethod activationMethod)
            => GetProviders().FirstOrDefault(p => p.SupportedActivationMethods.Contains(activationMethod));
        protected List<LicenseProvider> GetProviders(LicenseActivationMethod activationMethod)
            => GetProviders().Where(p => p.SupportedActivationMethods.Contains(activationMethod)).ToList();
        /// <summary>
        /// Matches by reference against Status.Provider. Falls back to DefaultProvider, which
        /// itself throws when no provider matches.
        /// </summary>
        protected LicenseProvider GetActiveProvider()
            => GetProviders().FirstOrDefault(p => p == Status.Provider)
                ?? DefaultProvider
                ?? throw new Exception("No license providers found.");
        /// <summary>
        /// A null license or a null Method selects the active provider instead of a provider chosen
        /// by method.
        /// </summary>
        protected LicenseProvider GetProvider(ILicenseActivationParameters license)
            => license?.Method is LicenseActivationMethod m ? GetProvider(m) : GetActiveProvider();
        protected LicenseProvider GetProvider(LicenseActivationMethod activationMethod)
            => GetProviders().FirstOrDefault(p => p.SupportedActivationMethods.Contains(activationMethod));
        #endregion


        #region Properties...
        protected static string ActivationStorageKey { get; } = "LastActivation";

        protected ISecureStorageService SecureStorage { get; }
        protected INavigationService NavigationService { get; }

        /// <summary>
        /// Built once from DefaultProvider with state Unknown, then cached. This is consistent
        /// because the provider list is set only in the constructor.
        /// </summary>
        protected LicenseStatus DefaultStatus
        {
            get
            {
                if (_defaultStatus is null)
                {
                    var p = DefaultProvider;
                    OblaRo.Guard.IsNotNull(p, "defaultProvider");
                    _defaultStatus = new LicenseStatus(p);
                }
                return _defaultStatus.Value;
            }
        }

        /// <summary>
        /// Preference order: offline request codes, then license file, then key providers. Returns
        /// null when none of these is enabled.
        /// </summary>
        public LicenseProvider? OfflineProvider 
            => GetFirstProvider(LicenseActivationMethod.SoloOfflineCodes)
                ?? GetFirstProvider(LicenseActivationMethod.OcLicFile)
                ?? GetFirstProvider(LicenseActivationMethod.Oc30Key);
        /// <summary>
        /// Prefers the online provider, then OfflineProvider. It throws instead of returning null,
        /// so DefaultStatus and CheckEmergencyActivationStatus fail when no provider is configured.
        /// </summary>
        public LicenseProvider? DefaultProvider 
            => GetFirstProvider(LicenseActivationMethod.SoloOnline)
                ?? OfflineProvider
                ?? throw new Exception("No license providers found.");

        ILicenseProviderInfo ILicenseService.OfflineProvider => OfflineProvider;
        ILicenseProviderInfo ILicenseService.DefaultProvider => DefaultProvider;

        ILicenseProviderInfo ILicenseService.GetFirstProvider(LicenseActivationMethod method) => GetFirstProvider(method);

        private IReadOnlyList<LicenseProvider> Providers { get; }
        #endregion


        #region Notified Properties...
        /// <summary>
        /// Until something is assigned, reads return DefaultStatus. The setter is private; only
        /// when Notifier.SetProperty reports a change does it send the status-changed message and
        /// raise OnPropertyChanged for Status.
        /// </summary>
        public LicenseStatus Status
        {
            get => _status ?? DefaultStatus;
            private set
            {
                if (Notifier.SetProperty(ref _status, value, out _, true))
                {
                    OnLicenseStatusChanged();
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        public string ActivateByPhoneNumber => OblaroPurchasePhone;
        public string PurchaseUrl => OblaroPurchaseUrl;

        /// <summary>
        /// Written by CheckEmergencyActivationStatus through Notifier.SetProperty.
        /// </summary>
        public bool IsEmergencyActivationInUse
        {
            get => _isEmergencyActivationInUse;
            set => Notifier.SetProperty(ref _isEmergencyActivationInUse, value);
        }
        public bool IsEmergencyActivationAvailable
        {
            get => _isEmergencyActivationAvailable;
            set => Notifier.SetProperty(ref _isEmergencyActivationAvailable, value);
        }
        #endregion
    }
}
