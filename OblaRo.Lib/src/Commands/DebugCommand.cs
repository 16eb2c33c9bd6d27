/*
 * Hotkey command that switches the hardware-acceleration setting off for one second and back on,
 * showing a notice while it waits.
 */
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
    public interface IDebugCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDebugCommand))]
    public class DebugCommand : HotkeyCommand, IDebugCommand
    {
        public DebugCommand(ICommandContext commandContext) : base(commandContext)
        {
            // Lets this command run even without a valid license.
            ExecutionRequires.ValidLicense = false;
        }
        
        protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            // The notice is kept in msg so it can be removed once the setting is switched back on.
            var msg = CommandContext.Messenger.Notify("Resetting hardware acceleration...", -1);

            CommandContext.AppSettings.UserInterface.IsHardwareAccelerationDisabled = true;
            // Holds the disabled state for one second before re-enabling it.
            await Task.Delay(1000);
            CommandContext.AppSettings.UserInterface.IsHardwareAccelerationDisabled = false;
            msg.Expire();

            CommandContext.Messenger.Notify("Hardware acceleration reset.");

            return CommandResult.Completed;
        }
    }
}
