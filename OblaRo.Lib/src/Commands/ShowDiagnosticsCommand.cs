/*
 * Hotkey command that opens the Diagnostics workspace. The constructor builds one Workspace from a
 * resource file name. Each execution hands that same instance to the OpenWorkspace command.
 */
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
    public interface IShowDiagnosticsCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDiagnosticsCommand))]
    public class ShowDiagnosticsCommand : HotkeyCommand, IShowDiagnosticsCommand
    {
        public ShowDiagnosticsCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = Resources.Workspace_ShowDiagnostics;
            // Built once, and the service is registered as a single instance, so every execution
            // reuses this Workspace object.
            Diagnostics = new Workspace(Resources.Workspace_Filename_Diagnostics);
        }

        /// <summary>
        /// Opens the Diagnostics workspace (its tasks, displays and log panes) through Open
        /// Workspace.
        /// </summary>
        protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            // The task is returned without awaiting, so the result and any failure come from
            // OpenWorkspace.
            return CommandContext.CommandManager.Commands.OpenWorkspace.Execute(Diagnostics);
        }

        protected Workspace Diagnostics { get; }
    }
}
