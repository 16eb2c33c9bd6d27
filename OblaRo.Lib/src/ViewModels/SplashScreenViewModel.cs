using OblaRo.Commands;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Licensing;
using OblaRo.Extensions;

using System.Diagnostics.CodeAnalysis;

namespace OblaRo.ViewModels {

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISplashScreenViewModel))]
    public class SplashScreenViewModel : DialogViewModelBase, ISplashScreenViewModel {

        private string? _notice;
        private string? _notificationMessage;

        public string Copyright {
            get => Properties.Resources.App_Copyright.Format(BuildInfo.BuildYear);
        }
        public string? Notice {
            get => _notice;
            set => Notifier.SetProperty(ref _notice, value);
        }

        public string? NotificationMessage {
            get => _notificationMessage;
            set => Notifier.SetProperty(ref _notificationMessage, value);
        }

        public ILicenseService LicenseService { get; }

        public SplashScreenViewModel(ILicenseService licenseService, IViewModelContext viewModelContext) : base(viewModelContext) {

            DisplayName = string.Empty;
            LicenseService = licenseService;

            OblaRoContext.AppMessenger.Register<NotificationMessage>(this, HandleNotificationMessage);
        }

        [SuppressMessage("Maintainability", "CA1031:Do not catch general exception types")]
        public async Task OpenCase(string path) {

            // Failures are logged and swallowed, and unlike the parameterless overload, the view
            // stays enabled while the command runs.
            try {
                await Commands.OpenCase.Execute(path);
            } catch (Exception ex) {
                Log.Handle(ex, LogAspect.ViewModel_Selection);
            }
        }

        public async Task OpenCase() {
            try {
                // Disabled for the command's duration and re-enabled in finally; exceptions still
                // reach the caller.
                IsEnabled = false;
                await Commands.OpenCase.Execute();
            } finally {
                IsEnabled = true;
            }
        }

        public async Task CreateCase() {

            try {
                IsEnabled = false;
                await Commands.NewCase.Execute();
            } finally {
                IsEnabled = true;
            }
        }

        protected override async Task<bool> CanClose(object? parameter) {

            if (OblaRoContext.LicenseStatus.IsActive()) {
                return true;
            }

            var dialog = NavigationService.CreateMessageDialog();
            var msg = "Would you like to close OblaRo without activating a license?" + Environment.NewLine + Environment.NewLine
                    + "The next time you launch OblaRo you will be prompted again to activate a license.";
            dialog.Configure(msg, "Confirm", "Exit OblaRo", "Cancel");
            var result = await dialog.ShowDialog();

            // Any result other than Yes keeps the splash screen open.
            if (result != DialogResult.Yes) {
                return false;
            }

            await Commands.Exit.Execute();
            return true;
        }

        protected override async Task OnCaseOpened(CaseOpenedMessage msg) {

            await base.OnCaseOpened(msg);

            try {
                // TryClose is started without being awaited, with faults logged by HandleFaulted;
                // the hold from TryHold is released when the using block ends, right after the
                // close starts. If the hold fails, the splash screen stays open.
                if (ViewModelContext.Case.TryHold(out var caseContext)) {
                    using (caseContext) {
                        TryClose().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    }
                }
            } catch (Exception ex) {
                Log.Handle(ex, LogAspect.ViewModel_Selection);
            }
        }

        private void HandleNotificationMessage(object _, NotificationMessage notification) {

            Guard.IsNotNull(notification);

            if (notification.IsExpired)
                return;

            // Apply notification only if it has not already expired
            notification.Expired += HandleMessageExpired;
            // Rechecks after subscribing, in case the notification expired between the first check
            // and the subscription; if it did, the handler is detached and nothing is shown.
            if (notification.IsExpired) {
                notification.Expired -= HandleMessageExpired;
            } else {
                NotificationMessage = notification.Message;
            }
        }

        private void HandleMessageExpired(object? sender, EventArgs e) {
            var notification = (NotificationMessage)sender!;
            notification.Expired -= HandleMessageExpired;
            // Compared by text: if B replaced A, A expiring leaves B shown, unless B has the same
            // text.
            if (NotificationMessage == notification.Message) {
                NotificationMessage = null;
            }
        }
    }
}
