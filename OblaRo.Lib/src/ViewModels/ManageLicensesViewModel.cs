/*
 * Dialog model that lists the installations a license is activated on and lets the user deactivate
 * them remotely or open an online license portal. Provider calls go through the license service's
 * default provider with ActivationParameters, passed with the null-forgiving operator, so that
 * property is expected to be set before the dialog appears. Activations start loading as the view
 * appears. If loading throws, the portal is opened and the dialog cancels itself.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IManageLicensesViewModel))]
	public class ManageLicensesViewModel : DialogViewModelBase, IManageLicensesViewModel
	{
		/// <inheritdoc />
		public ManageLicensesViewModel(ILicenseService licenseService, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			LicenseService = licenseService;
			DisplayName = "Manage License Activations";
		}

		/// <inheritdoc />
		public async Task DeactivateLicense(LicenseActivation license)
		{
			// Deactivating the current installation goes through the ReleaseLicense command and
			// skips this dialog's confirmation.
			if (license.InstallationId == LicenseService.Status.InstallationId)
			{
				// Deactivating this machine's license. Close this dialog and proceed
				await Commands.ReleaseLicense.Execute();
				return;
			}

			// Confirm deactivation
			MessageBoxConfig msgCfg = MessageBox.QuestionWithCancel(
				"Are you sure you want to remotely deactivate this license on '" + license.InstallationName + "'?"
				+ Str.Nl2
				+ "You will be unable to use OblaRo on " + license.InstallationName + " until you reactivate the license on that computer.",
				"Deactivate License",
				"Deactivate License"
			);
			msgCfg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
			// Only Yes proceeds; No and Cancel both leave the activation in place.
			if (await NavigationService.ShowMessageDialog(msgCfg) != DialogResult.Yes)
			{
				return;
			}

			// Deactivate the item
			await LicenseService.DefaultProvider.Deactivate(ActivationParameters!, license.InstallationId);
			// After a remote deactivation the entry is removed from a copy and a new read-only
			// array replaces ActiveLicenses, which raises the change notification. The list is not
			// reloaded from the provider.
			List<LicenseActivation>? activations = ActiveLicenses?.ToList();
			if (activations != null && activations.Contains(license))
			{
				activations.Remove(license);
				ActiveLicenses = activations.ToReadOnly();
			}
		}

		/// <inheritdoc />
		public async Task OpenLicensePortal()
		{
			// Launch the license portal in the CURRENT web browser (which could be the proxy)
			ILicenseProviderInfo provider = LicenseService.DefaultProvider;
			string? url = provider.GetManageLicensesUrl(ActivationParameters!);
			// With no URL, a message is shown instead of opening the browser.
			if (string.IsNullOrEmpty(url))
			{
				await ViewModelContext.NavigationService.ShowMessageDialog("Unable to open online license portal.");
				return;
			}

			await ViewModelContext.CommandManager.Commands.OpenInBrowser.Execute(url!);
		}

		/// <inheritdoc />
		public async Task RefreshActivations()
		{
			ILicenseProviderInfo provider = LicenseService.DefaultProvider;
			try
			{
				IReadOnlyList<LicenseActivation> activations = await provider.GetActivations(ActivationParameters!);
				// Any exception while loading falls back to the portal and then closes the dialog
				// with Cancel.
				ActiveLicenses = activations.ToReadOnly() ?? new List<LicenseActivation>().ToReadOnly();
			}
			catch (Exception)
			{
				await OpenLicensePortal();
				await TryClose(DialogResult.Cancel);
			}
		}

		/// <inheritdoc />
		protected override void OnViewAppearing()
		{
			// The load runs without awaiting, so appearing is not delayed; any fault is logged.
			RefreshActivations().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			base.OnViewAppearing();
		}

		#region Properties

		/// <inheritdoc />
		public ILicenseService LicenseService { get; }

		/// <inheritdoc />
		public ILicenseActivationParameters? ActivationParameters { get; set; }

		/// <inheritdoc />
		public IReadOnlyArray<LicenseActivation>? ActiveLicenses
		{
			get => _activeLicenses;
			set => this.Notifier.SetProperty(ref _activeLicenses, value);
		}

		/// <inheritdoc />
		public LicenseActivation? SelectedLicense
		{
			get => _selectedLicense;
			set => this.Notifier.SetProperty(ref _selectedLicense, value);
		}

		/// <inheritdoc />
		public bool HasSelectedLicense => SelectedLicense != null;

		/// <inheritdoc />
		public bool IsActivationApiUnavailable
		{
			get => _isActivationApiUnavailable;
			set => this.Notifier.SetProperty(ref _isActivationApiUnavailable, value);
		}

		/// <inheritdoc />
		public string LicenseKeyMasked => ActivationParameters?.LicenseKey?.Mask(4, StringMaskPosition.Begin, '•') ?? LicenseService.Status.LicenseKeyMasked ?? string.Empty;

		#endregion Properties

		#region Private Members

		private LicenseActivation? _selectedLicense;
		private IReadOnlyArray<LicenseActivation>? _activeLicenses;
		private bool _isActivationApiUnavailable;

		#endregion Private Members
	}
}
