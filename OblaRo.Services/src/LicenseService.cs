/*
 * Coordinates licensing across a list of license providers that a subclass supplies through
 * GetProviders. The public operations each take a token from one shared WorkOperation and pass the
 * matching internal method to it. The internal methods call a provider and write the result to
 * Status. Until Status is first set it returns DefaultStatus, and each change the notifier accepts
 * is logged and raises LicenseStatusChanged. The last active activation is kept in secure storage
 * under one key, and reading it back decides whether emergency activation is shown as in use or as
 * available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services
{
	public abstract class LicenseService : ServiceBase, ILicenseService
	{
		protected const string OblaroPurchaseUrl = "http://www.vendor.example";
		protected const string OblaroPurchasePhone = "(555) 010-0199 option 2";
		
		/// <summary>
		/// Every public operation creates its token from this single WorkOperation.
		/// </summary>
		private WorkOperation _licenseOp;
		private LicenseStatus? _defaultStatus;
		/// <summary>
		/// Stays null until the first assignment, and the Status getter returns DefaultStatus while
		/// it is null.
		/// </summary>
		private LicenseStatus? _status;
		private bool _isEmergencyActivationInUse;
		private bool _isEmergencyActivationAvailable;

		public ProxySettings Proxy { get; } = new ProxySettings();
		/// <summary>
		/// Both grace periods are zero, so ValidateExpiry treats any past expiry as outside the
		/// grace window.
		/// </summary>
		public TimeSpan OfflineGracePeriod { get; } = TimeSpan.FromDays(0);
		public TimeSpan ExpirationGracePeriod { get; } = TimeSpan.FromDays(0);
		
		public LicenseService(ISecureStorageService storage, IWorkList workList, Lazy<IOblaRoContext> oblaRoContext)
			: base(oblaRoContext)
		{
			SecureStorage = storage;
			_licenseOp = new WorkOperation("Licensing operation", workList);
		}

		public virtual IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
		{
			return GetProvider(LicenseActivationMethod.Offline).GetOfflineRequestCodes(out responseCodeCount);
		}

		#region ILicenseService implementation
		
		public Task AcceptEula()
		{
			// Status is updated before the save, and SaveLicenseActivation requires an active
			// status, so accepting on an inactive status does not pass its guard.
			var status = Status = Status.SetEulaAccepted(true);
			SaveLicenseActivation(status);

			return Task.CompletedTask;
		}

		public async Task DeclineEula()
		{
			// The declined status is derived from the status before deactivation and assigned only
			// after it finishes, so it replaces whatever DeactivateInternal set.
			var status = Status.SetEulaAccepted(false);

			using (var token = _licenseOp.CreateToken())
			{
				await token.Run(true, DeactivateInternal);
			}

			Status = status;
		}

		public async Task Validate()
		{
			using (var token = _licenseOp.CreateToken())
			{
				await token.Run(false, ValidateInternal);
			}
		}

		public async Task Activate(LicenseActivationParameters license)
		{
			using (var token = _licenseOp.CreateToken())
			{
				await token.Run(license, ActivateInternal);
			}
		}
		
		public async Task Deactivate()
		{
			using (var token = _licenseOp.CreateToken())
			{
				await token.Run(false, DeactivateInternal);
			}
		}
		
		public async Task DeactivateAll(string licenseKey)
		{
			using (var token = _licenseOp.CreateToken())
			{
				await token.Run(false, DeactivateInternal);
			}
		}

		ILicenseProviderInfo ILicenseService.GetProvider(LicenseActivationParameters license)
		{
			return GetProvider(license);
		}

		#endregion ILicenseService implementation
		
		/// <summary>
		/// Tries providers in GetProviders order and returns the first active status. If none is
		/// active, the first non-Unlicensed result from a non-emergency provider is used instead.
		/// Status is assigned in the finally block even if an exception escapes.
		/// </summary>
		protected LicenseStatus ValidateInternal(bool doNotUpdateLicenseStatus, IExecutionStatus s)
		{
			var status = DefaultStatus;
			var lastInactiveStatus = DefaultStatus;

			try
			{
				// Runs before the loop, so availability is judged against Status as it stood
				// before this validation.
				CheckEmergencyActivationStatus();

				foreach (var provider in GetProviders())
				{
					try
					{
						status = provider.ValidateLicense();

						if (status.IsActive())
						{
							Log.Info($"License validated by {provider.ProviderName}", Feature.Licensing);
							
							try
							{
								// If the license is active and not the active provider, change the provider and save the license activation
								if (!TryLoadLicenseActivation(out var oldLicense) || oldLicense.ProviderName != provider.ProviderName)
								{
									SaveLicenseActivation(status);
								}

								CheckForLicenseUpdate();
							}
							catch (Exception ex)
							{
								Log.Handle(ex);
							}

							return status;
						}

						// The first qualifying result is kept and is not replaced by later
						// providers, because later results no longer find lastInactiveStatus at
						// State None.
						if (lastInactiveStatus.State == LicenseState.None &&
							status.State != LicenseState.Unlicensed &&
							provider != GetProvider(LicenseActivationMethod.Emergency))
						{
							lastInactiveStatus = status;
						}
					}
					catch (Exception ex)
					{
						// A throwing provider resets status, and the loop moves on to the next
						// provider.
						status = DefaultStatus;
						Log.Handle(ex, Feature.General, true);
					}
				}

				status = lastInactiveStatus;
			}
			finally
			{
				// A status still at None after all providers, including one from an exception, is
				// published as Unlicensed.
				if (status.State == LicenseState.None)
				{
					status = status.SetState(LicenseState.Unlicensed);
				}

				Status = status;
			}
			
			return status;
		}

		protected void ActivateInternal(LicenseActivationParameters license, IExecutionStatus s)
		{
			var status = DefaultStatus;

			try
			{
				Log.Info($"Begin license activation...", Feature.Licensing);

				// When the parameters have no Method, the provider comes from GetActiveProvider.
				var provider = GetProvider(license);
				status = provider.Activate(license);

				if (status.IsActive())
				{
					// After a successful activation, the provider's validation result replaces the
					// activation result and gets the IsLicensed flag.
					status = provider.ValidateLicense();
					status = status.AddStateFlag(LicenseState.IsLicensed);
				}
			}
			catch (Exception ex)
			{
				// On failure, status keeps DefaultStatus, or the Activate result if the exception
				// came later, and the finally block still publishes it.
				Log.Handle(ex, Feature.Licensing);
			}
			finally
			{
				Status = status;
				
				var code = status.DiagnosticCode;
				Log.Info($"License activation result: {status:X8} ({code})", Feature.Licensing);
			}
		}

		protected void DeactivateInternal(bool doNotUpdateLicenseStatus, IExecutionStatus s)
		{
			try
			{
				// Uses the provider that matches the current Status. A failure is logged and
				// leaves Status unchanged.
				var provider = GetActiveProvider();
				var status = provider.Deactivate();
				
				Status = status;
			}
			catch (Exception ex)
			{
				Log.Handle(ex, Feature.Licensing);
			}
		}

		protected virtual void DeactivateAllInternal(IExecutionStatus status)
		{
			throw new NotImplementedException("Deactivating all licenses in not supported.");
		}

		/// <summary>
		/// Returns false only when expiry is earlier than now minus ExpirationGracePeriod, and then
		/// overwrites status with just Expired. A past expiry inside the grace period adds Expired
		/// and IsExpiredButInGracePeriod to the existing flags and returns true. Example: with a
		/// 3-day grace period, an expiry two days ago returns true with both flags, and one five
		/// days ago returns false.
		/// </summary>
		protected bool ValidateExpiry(DateTime? expiry, ref LicenseState status)
		{
			if (expiry != null)
			{
				if (expiry < DateTime.Now)
				{
					if (expiry < DateTime.Now - ExpirationGracePeriod)
					{
						status = LicenseState.Expired;
						return false;
					}
					
					status = status | LicenseState.IsExpiredButInGracePeriod | LicenseState.Expired;
				}
			}

			return true;
		}

		/// <summary>
		/// A saved emergency provider name marks emergency activation as in use, and a saved hybrid
		/// provider name marks it as available. The finally block writes both flags even on an
		/// early return or an exception, and availability also requires that Status is not active.
		/// </summary>
		protected void CheckEmergencyActivationStatus()
		{
			var emergencyInUse = false;
			var emergencyAvailable = false;

			try
			{
				if (TryLoadLicenseActivation(out var act))
				{
					var emergencyProvider = GetProvider(LicenseActivationMethod.Emergency);
					var hybridProvider = GetProvider(LicenseActivationMethod.Hybrid);

					if (act.ProviderName == emergencyProvider.ProviderName)
					{
						emergencyInUse = true;
						return;
					}
					
					if (act.ProviderName == hybridProvider.ProviderName)
					{
						emergencyAvailable = true;
					}
				}
			}
			finally
			{
				IsEmergencyActivationAvailable = emergencyAvailable && !Status.IsActive();
				IsEmergencyActivationInUse = emergencyInUse;
			}
		}

		protected bool TryLoadLicenseActivation(out LicenseActivation act)
		{
			return SecureStorage.TryGet(ActivationStorageKey, out act);
		}

		protected void SaveLicenseActivation(LicenseStatus status)
		{
			// Only active statuses are stored, and the emergency flags are recomputed right after
			// the write from the new provider name.
			Guard.IsTrue(status.IsActive(), "isActive");

            var act = new LicenseActivation(status, DateTime.Now);
			SecureStorage.Set(ActivationStorageKey, act);
			CheckEmergencyActivationStatus();
		}

		protected void OnLicenseStatusChanged()
		{
			var status = Status;
			Log.Info($"License status changed: {status.State} ({(int)status.State:X8})", Feature.Licensing);
			Notifier.RaiseEvent(LicenseStatusChanged);
		}

		protected LicenseProvider GetActiveProvider()
		{
			// Falls back to the Default-method provider when no provider equals Status.Provider.
			return GetProviders().FirstOrDefault(p => p == Status.Provider) ??
			       GetProvider(LicenseActivationMethod.Default);
		}

		protected LicenseProvider GetProvider(LicenseActivationParameters? license)
		{
			var method = license?.Method;
			return method.HasValue ? GetProvider(method.Value) : GetActiveProvider();
		}

		protected LicenseProvider GetProvider(LicenseActivationMethod activationMethod)
		{
			// Returns the first supporting provider in list order, or null if none supports the
			// method.
			return GetProviders().FirstOrDefault(p => p.SupportedActivationMethods.Contains(activationMethod));
		}

		protected abstract IReadOnlyList<LicenseProvider> GetProviders();

		public event EventHandler LicenseStatusChanged;

		#region License updates

		private bool CheckForLicenseUpdate()
		{
			return false;
		}

		#endregion License updates

		protected string ActivationStorageKey => "LastActivation";
		protected ISecureStorageService SecureStorage { get; }
		/// <summary>
		/// Built once from the Default-method provider and then reused from the cache.
		/// </summary>
		protected LicenseStatus DefaultStatus => _defaultStatus ?? (_defaultStatus =
			                                	 new LicenseStatus(GetProvider(LicenseActivationMethod.Default))).Value;

		#region Properties
		
		public ILicenseProviderInfo OfflineProvider => GetProvider(LicenseActivationMethod.Offline);
		public ILicenseProviderInfo DefaultProvider => GetProvider(LicenseActivationMethod.Default);

		public LicenseStatus Status
		{
			get => _status ?? DefaultStatus;
			private set
			{
				// When the notifier reports no change, no log entry, event or property
				// notification follows.
				if (!Notifier.SetProperty(ref _status, value, out _))
				{
					return;
				}

				OnLicenseStatusChanged();
				OnPropertyChanged(nameof(Status));
			}
		}
		
		public string ActivateByPhoneNumber => OblaroPurchasePhone;
		public string PurchaseUrl => OblaroPurchaseUrl;
		
		public string LicenseFolderPath => ((ICasePaths)OblaRoContext.Paths).LicenseFolder;

		public bool IsEmergencyActivationInUse
		{
			get => _isEmergencyActivationInUse;
			// These setters go only through the notifier and never raise LicenseStatusChanged.
			set => Notifier.SetProperty(ref _isEmergencyActivationInUse, value);
		}

		public bool IsEmergencyActivationAvailable
		{
			get => _isEmergencyActivationAvailable;
			set => Notifier.SetProperty(ref _isEmergencyActivationAvailable, value);
		}

		#endregion Properties
	}
}
