/*
 * Sets redact as the active canvas tool by writing it to the presentation tool settings; the
 * command stores nothing itself and reports Completed immediately.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IRedactToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRedactToolCommand))]
    public class RedactToolCommand : PresentationCommandBase, IRedactToolCommand
    {
        /// <summary>
        /// Only the command context is passed in; app settings are reached through it at execution
        /// time.
        /// </summary>
        public RedactToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Redact";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the redact tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Redact;
            // There is no Cancelled result; every run reports Completed.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
