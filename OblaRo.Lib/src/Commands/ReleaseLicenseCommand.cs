/*
 * Deactivates the license on this computer after the user confirms, then closes the application. A
 * question dialog comes first. On Yes, a progress dialog is shown and, inside ShowUntilCompleted,
 * the code waits for both the license service's Deactivate call and a one-second delay. If the
 * license state afterwards is Unknown, the progress dialog closes and a warning is shown;
 * otherwise it closes and the Exit command runs.
 */
using OblaRo.Services;
using OblaRo.Licensing;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System.Threading.Tasks;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands
{
    public interface IReleaseLicenseCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IReleaseLicenseCommand))]
    public class ReleaseLicenseCommand : Command, IReleaseLicenseCommand
    {
        private readonly ILicenseService _licenseService;
        
        public ReleaseLicenseCommand(ILicenseService licenseService, ICommandContext commandContext)
            : base(commandContext)
        {
            _licenseService = licenseService;
            DisplayName = "Deactivate License";
            // Lets the command run when the license is not valid, so deactivation stays reachable
            // in that state.
            ExecutionRequires.ValidLicense = false;
        }

        protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            var messageBoxViewModel = CommandContext.NavigationService.CreateMessageDialog();
            var message = "This will deactivate the license on this computer. The application will close and you will have to reactivate the next time you start OblaRo. This will not cancel your subscription." + Str.Nl2 +
                "Do you want to deactivate the license?";

            messageBoxViewModel.Configure(
                message,
                "Deactivate License",
                "Deactivate License",
                "Cancel");

            messageBoxViewModel.Icon = MessageBoxIcon.Question;

            // Any answer other than Yes ends the command as Cancelled before anything is
            // deactivated.
            if (await messageBoxViewModel.ShowDialog() != DialogResult.Yes)
                return CommandResult.Cancelled;

            var forceClose = false;

            var notificationMessage = "Deactivating license on this computer...";
            CommandContext.Messenger.Notify(notificationMessage);

            var pleaseWaitViewModel = CommandContext.NavigationService.CreateMessageDialog();

            var pleaseWaitMessage =
                "Please wait while the license is deactivated on this computer." + Str.Nl2 +
                "OblaRo will automatically close once the license has been deactivated.";

            // The wait dialog is given no button captions and shows a progress bar; it is closed
            // from the lambda below through TryClose.
            pleaseWaitViewModel.Configure(pleaseWaitMessage,
                "Deactivate License",
                yesCaption: null,
                noCaption: null,
                cancelCaption: null);
            pleaseWaitViewModel.Icon = MessageBoxIcon.Info;
            pleaseWaitViewModel.ProgressBarVisible = true;

            await pleaseWaitViewModel.ShowUntilCompleted(async () =>
            {
                var task = _licenseService.Deactivate();

                //A minimum of 1 second seems right, so the user will see a message that we're doing something, otherwise it just looks like the application froze.
                var minimumWaitTask = Task.Delay(1000);

                // Blocks until both the deactivation and the delay have finished, so the wait
                // dialog stays up for at least one second even when deactivation returns at once.
                Task.WaitAll(task, minimumWaitTask);

                // An Unknown state after deactivation is the only case treated as failure; every
                // other state leads to exit.
                if (_licenseService.Status.State == LicenseState.Unknown)
                {
                    await pleaseWaitViewModel.TryClose();

                    var messageBoxViewModel = CommandContext.NavigationService.CreateMessageDialog();
                    messageBoxViewModel.Title = "Deactivate License";
                    messageBoxViewModel.Message = "OblaRo was unable to deactivate your license.";
                    // Only this diagnostic code adds the connection hint; other codes show the
                    // general message alone.
                    if (_licenseService.Status.DiagnosticCode == "9101")
                        messageBoxViewModel.Message += Str.Nl2 + "Please check your Internet connection.";
                    messageBoxViewModel.Icon = MessageBoxIcon.Warning;

                    await messageBoxViewModel.ShowDialog();
                }
                else
                {
                    await pleaseWaitViewModel.TryClose();

                    await CommandContext.CommandManager.Commands.Exit.Execute();
                }
            }, forceClose);

            // Completed is returned whether deactivation failed or succeeded; the user learns the
            // outcome only through the dialogs.
            return CommandResult.Completed;
        }
    }
}
