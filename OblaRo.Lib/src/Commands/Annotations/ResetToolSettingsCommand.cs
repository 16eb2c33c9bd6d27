/*
 * Restores the presentation tool settings to their defaults and always reports Completed.
 */
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands;
    using OblaRo.Commands.Annotations;
    using OblaRo.Threading;

    public interface IResetToolSettingsCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IResetToolSettingsCommand))]
    public class ResetToolSettingsCommand : Command, IResetToolSettingsCommand
    {
        public ResetToolSettingsCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.Category = CommandCategory.Annotation;
            this.DisplayName = "Reset Tool Settings";
        }

        /// <summary>
        /// Execution receives only a status because the class derives from the plain Command base
        /// rather than a presentation base, so no case context is involved.
        /// </summary>
        protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            this.CommandContext.AppSettings.Presentation.ToolSettings.SetDefaults();
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
