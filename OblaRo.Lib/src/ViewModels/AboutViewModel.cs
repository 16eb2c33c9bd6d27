using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Plugin;
using OblaRo.Devices;
using OblaRo.Licensing;
using OblaRo.Collections;
using MvvmCross.Commands;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Extensions;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAboutViewModel))]
    public class AboutViewModel : DialogViewModelBase, IAboutViewModel
    {
        public AboutViewModel(ILicenseService licenseService, IViewModelContext viewModelContext) : base(viewModelContext)
        {
            LicenseService = licenseService;
            DisplayName = "";
            this.SetViewSynchronizationEnabled(LicenseInfo, true);
        }

        public ILicenseService LicenseService { get; }
        public Options<string> LicenseInfo { get; } = new();

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            ViewModelContext.AppMessenger
                .Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);
            // Refreshes after registering, so the list is current even if no change message
            // arrives while the dialog is shown.
            RefreshLicense();
        }
        protected override void OnViewDisappeared()
        {
            ViewModelContext.AppMessenger
                .Unregister<LicenseStatusChangedMessage>(this);
            base.OnViewDisappeared();
        }

        private void RefreshLicense()
        {
            // Both the list and IsExpired come from a single GetInfo call, which returns the
            // expired flag as an out value, so they always describe the same status snapshot.
            IsExpired = false;
            LicenseInfo.Clear();

            var items = LicenseService.Status.GetInfo(out bool isExpired)
                .SelectToReadOnly(i => Option.Create(i.Key, i.Value, false));
            LicenseInfo.SetItems(items);
            IsExpired = isExpired;
        }

        private Task HandleLicenseStatusChanged(object a, LicenseStatusChangedMessage message, CancellationToken token)
        {
            RefreshLicense();
            return Task.CompletedTask;
        }

        public string Copyright => Properties.Resources.App_Copyright.Format(BuildInfo.BuildYear);
        private bool _isExpired;
        public bool IsExpired { get => _isExpired; set => Notifier.SetProperty(ref _isExpired, value); }
    }
}
