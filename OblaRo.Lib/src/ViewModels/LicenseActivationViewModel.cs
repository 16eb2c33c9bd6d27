/*
 * Drives a dialog that collects license activation input (name, key, password, license file, or
 * paired offline request and response codes) and passes it to the license service. The chosen
 * ActivationMethod decides which provider supplies the required-field flags and captions. Changing
 * the method looks up the provider again, and in offline-code mode it also fetches two request
 * codes. Every user-driven activation path first runs ValidateActivationParameters, which shows a
 * warning and returns null on the first missing field. While the view is visible the model listens
 * for license status messages and refreshes its result fields and default method; it unregisters
 * when the view disappears.
 */
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Web.Contracts.Auth;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ILicenseActivationViewModel))]
	public class LicenseActivationViewModel : DialogViewModelBase, ILicenseActivationViewModel
	{
		/// <inheritdoc />
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public LicenseActivationViewModel(
			Func<IEulaViewModel> eulaModelFactory,
			Func<IProxySettingsViewModel> proxySettingsModelFactory,
			ILicenseService licenseService,
			IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			// The factories are invoked each time a EULA or proxy dialog is needed rather than
			// resolved once here.
			_eulaModelFactory = eulaModelFactory;
			_proxySettingsModelFactory = proxySettingsModelFactory;
			LicenseService = licenseService;
			DisplayName = "Activate License";
		}

		/// <inheritdoc />
		public async Task ManageLicenses()
		{
			// CanManageLicense is false when CurrentProvider is null or lacks a manage-licenses
			// URL, and then the call does nothing.
			if (!CanManageLicense)
			{
				return;
			}

			LicenseActivationParameters? param = await ValidateActivationParameters();
			if (param == null)
			{
				return;
			}

			// The command receives the same validated parameters the user entered, so opening
			// license management needs a full valid set of fields first.
			await Commands.ManageLicenses.Execute(param);

			// If the status afterwards carries the no-seats-remaining flag, ActivateLicense
			// validates the fields again (possibly showing the warnings again) and then activates.
			if (LicenseService.Status.State.HasFlag(LicenseState.Flag_IsNoSeatsRemaining))
			{
				await ActivateLicense();
			}
		}

		/// <inheritdoc />
		public async Task BrowseToFile()
		{
			var filter = new FileFilter("OblaRo License Files", new[] { ".oclic" });
			string sugges = "OblaRo-license.oclic";
			// Multi-select is off, so a confirmed result yields one path and Paths[0] below is the
			// chosen file.
			FileDialogResult diag = await this.NavigationService.ShowOpenFileDialog(filter, null, "Open License File", false, sugges);
			if (!diag.Result)
			{
				return;
			}

			// The previous activation outcome is cleared so no stale result is shown against the
			// newly chosen file.
			ResultSuccess = null;
			ResultMessage = null;
			ResultHasDetails = false;
			LicenseFilePath = diag.Paths[0];
		}

		/// <inheritdoc />
		public async Task ActivateLicense()
		{
			LicenseActivationParameters? param = await ValidateActivationParameters();
			if (param == null)
			{
				return;
			}

			// After the null check .Value cannot throw; the nullable wraps a struct.
			await ActivateLicenseInternal(param.Value);
		}

		/// <inheritdoc />
		public async Task ActivateEmergencyLicense()
		{
			IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog();
			dialog.Configure(
				"OblaRo will activate and be fully functional for 24 hours, then you will be required to re-activate using a valid license. The emergency activation feature will remain unavailable for re-use until you have done so."
				+ Str.Nl2
				+ "Do you want to continue with the 24-hour emergency activation?",
				"Emergency Activation",
				"Activate",
				"Cancel"
			);
			dialog.Icon = MessageBoxIcon.Question;
			dialog.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
			// Anything other than Yes, including Cancel or closing the box, aborts.
			if (await dialog.ShowDialog() != DialogResult.Yes)
			{
				return;
			}

			// Emergency parameters skip ValidateActivationParameters, so no typed input is needed
			// for this path.
			var param = LicenseActivationParameters.Emergency();
			await ActivateLicenseInternal(param);
		}

		protected async Task ActivateLicenseInternal(LicenseActivationParameters param)
		{
			try
			{
				// IsActivating stays true across both the activation and the EULA prompt, which
				// keeps CanActivate false during that time.
				IsActivating = true;
				await LicenseService.Activate(param);

				// Need to agree to the EULA?
				if (LicenseService.Status.IsEulaPending())
				{
					// The answer is read from Agrees after the dialog closes, not from the
					// dialog's result.
					IEulaViewModel eula = _eulaModelFactory.Invoke();
					await eula.ShowDialog();

					// User agrees?  Otherwise, exit
					if (eula.Agrees)
					{
						await LicenseService.AcceptEula();
					}
					else
					{
						await LicenseService.DeclineEula();
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, so callers complete normally and the
				// outcome has to be read from LicenseService.Status; the finally block resets
				// IsActivating even after a failure.
				Log.Handle(ex, LogAspect.Licensing_Activation);
			}
			finally
			{
				IsActivating = false;
			}
		}

		/// <inheritdoc />
		public void ShowStatusDetails()
		{
			try
			{
				// A null or whitespace diagnostic shows nothing. The box's task is not awaited, so
				// the method returns without waiting for it to close.
				string msg = LicenseService.Status.DiagnosticMessage ?? String.Empty;
				if (!string.IsNullOrWhiteSpace(msg))
				{
					IMessageBoxViewModel messageBox = NavigationService.CreateMessageDialog();
					messageBox.Configure(msg, "License Activation Results");
					messageBox.Icon = MessageBoxIcon.Info;
					messageBox.ShowDialog();
				}
			}
			catch (Exception ex)
			{
				Log.Handle(ex, LogAspect.Licensing_Activation);
			}
		}

		/// <inheritdoc />
		public async Task ShowProxySettings()
		{
			IProxySettingsViewModel diag = _proxySettingsModelFactory.Invoke();
			// The stored proxy settings are copied into the dialog's own Settings object, so edits
			// stay separate until confirmed.
			ProxySettings settings = OblaRoContext.AppSettings.Licensing.Proxy;
			settings.CopyTo(diag.Settings, true);
			DialogResult res = await diag.ShowDialog();
			// On Yes the edited values are written back both to the app settings and to the
			// license service's Proxy.
			if (res == DialogResult.Yes)
			{
				diag.Settings.CopyTo(settings, true);
				diag.Settings.CopyTo(LicenseService.Proxy, true);
			}
		}

		/// <inheritdoc />
		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();

			// We want to be notified when the license status has changed
			ViewModelContext.AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);

			// The refresh also selects the default activation method, which looks up the provider
			// through the ActivationMethod setter when that method differs from the current one.
			RefreshLicenseInfo();
		}

		/// <inheritdoc />
		protected override void OnViewDisappeared()
		{
			// No need to receive any more messages
			ViewModelContext.AppMessenger.Unregister<LicenseStatusChangedMessage>(this);

			base.OnViewDisappeared();
		}

		/// <inheritdoc />
		protected override async Task<bool> ValidateCancelResult()
		{
			// If license is active, close without confirming
			if (LicenseService.Status.IsActive())
			{
				// With an active license, cancel closes the dialog directly.
				return true;
			}

			// License is not active - confirm close
			IMessageBoxViewModel diag = NavigationService.CreateMessageDialog();
			diag.Configure(
				"Would you like to close OblaRo without activating a license?"
				+ Str.Nl2
				+ "The next time you launch OblaRo you will be prompted again to activate a license.",
				"Confirm",
				"Exit OblaRo",
				"Cancel"
			);
			// Returning false keeps the dialog open. On Yes the application Exit command runs
			// before the dialog is allowed to close.
			if (await diag.ShowDialog() != DialogResult.Yes)
			{
				return false;
			}

			await Commands.Exit.Execute();
			return true;
		}

		/// <inheritdoc />
		protected override async Task<bool> ValidateYesResult()
		{
			// Make sure we can proceed with activation
			LicenseActivationParameters? res = await ValidateActivationParameters();
			// Yes closes the dialog only when validation passes; on failure the warning has
			// already been shown. No activation happens here.
			return res != null;
		}

		/// <summary>
		/// Gets validated paramaters for license activation.
		/// </summary>
		/// <returns></returns>
		private async Task<LicenseActivationParameters?> ValidateActivationParameters()
		{
			// Only the key is defaulted to empty. The other fields may stay null, which
			// IsNullOrWhiteSpace treats as missing.
			string key = LicenseKey ?? string.Empty;
			string password = Password;
			string name = Name;
			string file = LicenseFilePath;

			bool hasKey = !string.IsNullOrWhiteSpace(key);
			bool hasPassword = !string.IsNullOrWhiteSpace(password);
			bool hasName = !string.IsNullOrWhiteSpace(name);
			bool hasFile = !string.IsNullOrWhiteSpace(file);

			bool noKey = !hasKey;
			bool noPassword = !hasPassword;
			bool noName = !hasName;
			// A file also counts as missing when the path is filled in but FileManager.IsFile
			// rejects it.
			bool noFile = !hasFile || !ViewModelContext.FileManager.IsFile(file);

			LicenseActivationMethod method = this.ActivationMethod;
			// These parameters carry every entered field and are returned unchanged unless
			// offline-code mode is active.
			LicenseActivationParameters parameters = new LicenseActivationParameters(method, name, key, password, null, null, file);

			// Validate entered activation information
			ILicenseProviderInfo provider = CurrentProvider;
			// With no provider for the chosen method nothing can be checked, so null is returned
			// without any warning.
			if (provider == null)
			{
				return null;
			}

			// Checks run in the order name, password, key, file, and only the first failure is
			// reported. For example, with both name and key blank and both required, only the name
			// warning appears. The name message also mentions the password caption.
			if (noName && provider.IsNameRequired)
			{
				string msg = $"Please enter a valid {provider.NameCaption} and {provider.PasswordCaption}.";
				await ViewModelContext.NavigationService.ShowWarningDialog(msg, "Activation Error");
				return null;
			}

			if (noPassword && provider.IsPasswordRequired)
			{
				string msg = $"Please enter a valid {provider.KeyCaption} and {provider.PasswordCaption}.";
				await ViewModelContext.NavigationService.ShowWarningDialog(msg, "Activation Error");
				return null;
			}

			if (noKey && provider.IsKeyRequired)
			{
				string msg = "Please enter a valid " + provider.KeyCaption + ".";
				await ViewModelContext.NavigationService.ShowWarningDialog(msg, "Activation Error");
				return null;
			}

			if (noFile && provider.IsFileRequired)
			{
				string msg = "Please choose a valid " + provider.FileCaption + ".";
				await ViewModelContext.NavigationService.ShowWarningDialog(msg, "Activation Error");
				return null;
			}

			// In offline mode each request code that is present needs its matching response. For
			// example, both request codes filled with only the first response fails on the second
			// pair. The message is plural whenever a second request code exists.
			if (ActivateUsingOfflineCodes)
			{
				string[] codes = { OfflineRequestCode ?? string.Empty, OfflineRequestCode2 ?? string.Empty };
				string[] resps = { OfflineResponseCode ?? string.Empty, OfflineResponseCode2 ?? string.Empty };
				bool hasCode1 = !string.IsNullOrWhiteSpace(codes[0]);
				bool hasCode2 = !string.IsNullOrWhiteSpace(codes[1]);
				bool hasResp1 = !string.IsNullOrWhiteSpace(resps[0]);
				bool hasResp2 = !string.IsNullOrWhiteSpace(resps[1]);

				if ((hasCode1 && !hasResp1) || (hasCode2 && !hasResp2))
				{
					string msg = hasCode2
						? "Please enter valid activation codes"
						: "Please enter a valid activation code";
					msg += " for phone activation.";
					await this.NavigationService.ShowWarningDialog(msg, "Activation Error");
					return null;
				}

				// Offline mode returns phone parameters built from the key, the password and both
				// code pairs; the name and file are not included.
				return LicenseActivationParameters.Phone(key, password, codes, resps);
			}

			return parameters;
		}

		/// <summary>
		/// Refreshes license information shown on this form
		/// </summary>
		private void RefreshLicenseInfo()
		{
			// Something in the license status has changed
			LicenseStatus status = LicenseService.Status;
			// ResultSuccess has three states: false when inactive, null when active but the EULA
			// is still pending, and true when fully active. Details are offered only for an
			// inactive status that has a diagnostic message.
			ResultMessage = status.GetMessage();
			if (!status.IsActive())
			{
				ResultSuccess = false;
				ResultHasDetails = !string.IsNullOrEmpty(status.DiagnosticMessage);
			}
			else
			{
				if (status.IsEulaPending())
				{
					ResultSuccess = null;
				}
				else
				{
					ResultSuccess = true;
				}
				ResultHasDetails = false;
			}

			// We only refresh this info when switching to/from activated state,
			// or when initially viewed. So, let's reset to the default settings
			ILicenseProviderInfo provider = LicenseService.DefaultProvider;
			// Index 0 requires the default provider to list at least one method. Assigning the
			// method that is already current changes nothing and does not look up the provider
			// again.
			ActivationMethod = provider.SupportedActivationMethods[0];

			// These two are computed from the service status, so their change notifications are
			// raised by hand.
			OnPropertyChanged(nameof(CanActivate));
			OnPropertyChanged(nameof(IsActivated));
		}

		private void OnActivationModeChanged()
		{
			// The first provider for the new method supplies the captions and required-field flags
			// that validation uses.
			CurrentProvider = LicenseService.GetFirstProvider(ActivationMethod);
			if (ActivateUsingOfflineCodes)
			{
				// Request codes are fetched only when either slot is blank, so switching back to
				// offline mode keeps codes already shown. The guard requires exactly two codes,
				// which fill the two slots in order.
				if (string.IsNullOrWhiteSpace(OfflineRequestCode) || string.IsNullOrWhiteSpace(OfflineRequestCode2))
				{
					IReadOnlyList<string>? codes = LicenseService.GetOfflineRequestCodes(out int count);
					Guard.IsCountBetween(2, 2, codes, nameof(codes));
					OfflineRequestCode = codes[0];
					OfflineRequestCode2 = codes[1];
				}
			}
		}

		#region Event Handlers

		private Task HandleLicenseStatusChanged(object receiver, LicenseStatusChangedMessage message, CancellationToken token)
		{
			// Event: The license service has changed status
			RefreshLicenseInfo();
			// The refresh is synchronous; the completed task fits the messenger's async handler
			// signature.
			return Task.CompletedTask;
		}

		#endregion Event Handlers

		#region Properties

		/// <summary>
		/// Gets/sets the method to use to activate the license.
		/// </summary>
		protected LicenseActivationMethod ActivationMethod
		{
			get => _activationMethod;
			set
			{
				// An unchanged value returns here, so the provider lookup and dependent
				// notifications happen only on a real change.
				if (!this.Notifier.SetProperty(ref _activationMethod, value, out _))
				{
					return;
				}

				OnActivationModeChanged();

				// The four mode flags are derived from ActivationMethod, so each needs its own
				// notification.
				OnPropertyChanged(nameof(ActivateOnline));
				OnPropertyChanged(nameof(ActivateUsingOfflineCodes));
				OnPropertyChanged(nameof(ActivateUsingFile));
				OnPropertyChanged(nameof(ActivateUsingKey));
				OnPropertyChanged(nameof(ActivationMethod));
			}
		}

		/// <summary>
		/// Gets the license service used by this model.
		/// </summary>
		public ILicenseService LicenseService { get; }

		/// <summary>
		/// Gets the current license provider information matching the chosen activation mode.
		/// </summary>
		public ILicenseProviderInfo? CurrentProvider
		{
			get => _currentProvider;
			set
			{
				if (!this.Notifier.SetProperty(ref _currentProvider, value, out _))
				{
					return;
				}

				// CanManageLicense is derived from the provider, so it is notified alongside it.
				OnPropertyChanged(nameof(CanManageLicense));
				OnPropertyChanged(nameof(CurrentProvider));
			}
		}

		/// <inheritdoc />
		public bool CanActivate => !LicenseService.Status.IsActive() && !_isActivating;

		/// <inheritdoc />
		public bool IsActivated => LicenseService.Status.IsActive();

		/// <inheritdoc />
		public bool IsActivating
		{
			get => _isActivating;
			set
			{
				// The CanActivate notification is raised on every set, whether or not the value
				// changed.
				this.Notifier.SetProperty(ref _isActivating, value);
				OnPropertyChanged(nameof(CanActivate));
			}
		}

		/// <inheritdoc />
		public bool? ResultSuccess
		{
			get => _resultSuccess;
			set => this.Notifier.SetProperty(ref _resultSuccess, value);
		}

		/// <inheritdoc />
		public string? ResultMessage
		{
			get => _resultMessage;
			set => this.Notifier.SetProperty(ref _resultMessage, value);
		}

		/// <inheritdoc />
		public bool ResultHasDetails
		{
			get => _resultHasDetails;
			set => this.Notifier.SetProperty(ref _resultHasDetails, value);
		}

		/// <inheritdoc />
		public bool ActivateOnline
		{
			// The setter ignores the assigned value: any assignment, even false, selects online
			// mode. The three flags below follow the same pattern for their modes.
			get => ActivationMethod == LicenseActivationMethod.SoloOnline;
			set => ActivationMethod = LicenseActivationMethod.SoloOnline;
		}

		/// <inheritdoc />
		public bool ActivateUsingOfflineCodes
		{
			get => ActivationMethod == LicenseActivationMethod.SoloOfflineCodes;
			set => ActivationMethod = LicenseActivationMethod.SoloOfflineCodes;
		}

		/// <inheritdoc />
		public bool ActivateUsingKey
		{
			get => ActivationMethod == LicenseActivationMethod.Oc30Key;
			set => ActivationMethod = LicenseActivationMethod.Oc30Key;
		}

		/// <inheritdoc />
		public bool ActivateUsingFile
		{
			get => ActivationMethod == LicenseActivationMethod.OcLicFile;
			set => ActivationMethod = LicenseActivationMethod.OcLicFile;
		}

		/// <inheritdoc />
		public string? LicenseKey
		{
			get => _licenseKey;
			set => this.Notifier.SetProperty(ref _licenseKey, value);
		}

		/// <inheritdoc />
		public string? Name
		{
			get => _name;
			set => this.Notifier.SetProperty(ref _name, value);
		}

		/// <inheritdoc />
		public string? Password
		{
			get => _password;
			set => this.Notifier.SetProperty(ref _password, value);
		}

		/// <inheritdoc />
		public string? LicenseFilePath
		{
			get => _licenseFilePath;
			set => this.Notifier.SetProperty(ref _licenseFilePath, value);
		}

		/// <inheritdoc />
		public string? OfflineRequestCode
		{
			get => _offlineRequestCode;
			set => this.Notifier.SetProperty(ref _offlineRequestCode, value);
		}

		/// <inheritdoc />
		public string? OfflineRequestCode2
		{
			get => _offlineRequestCode2;
			set => this.Notifier.SetProperty(ref _offlineRequestCode2, value);
		}

		/// <inheritdoc />
		public string? OfflineResponseCode
		{
			get => _offlineResponseCode;
			set => this.Notifier.SetProperty(ref _offlineResponseCode, value);
		}

		/// <inheritdoc />
		public string? OfflineResponseCode2
		{
			get => _offlineResponseCode2;
			set => this.Notifier.SetProperty(ref _offlineResponseCode2, value);
		}

		/// <inheritdoc />
		public bool CanManageLicense => CurrentProvider?.HasManageLicensesUrl ?? false;

		#endregion Properties

		#region Private Properties

		private readonly Func<IEulaViewModel> _eulaModelFactory;
		private readonly Func<IProxySettingsViewModel> _proxySettingsModelFactory;
		private bool _isActivating;
		private bool? _resultSuccess;
		private bool _resultHasDetails;
		private string? _resultMessage;
		private LicenseActivationMethod _activationMethod;
		private string? _licenseKey;
		private string? _password;
		private string? _offlineRequestCode;
		private string? _offlineRequestCode2;
		private string? _offlineResponseCode;
		private string? _offlineResponseCode2;
		private string? _name;
		private ILicenseProviderInfo? _currentProvider;
		private string? _licenseFilePath;

		#endregion Private Properties
	}
}
