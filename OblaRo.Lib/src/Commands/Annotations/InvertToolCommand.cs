/*
 * Chooses the invert canvas tool by writing it to the presentation tool settings; the write is
 * immediate and unconditional.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IInvertToolCommand : ICommand { }

    /// <summary>
    /// Always available; it only changes the active tool setting.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IInvertToolCommand))]
    public class InvertToolCommand : PresentationCommandBase, IInvertToolCommand
    {
        /// <summary>
        /// Only the command context is injected; the tool setting is reached through it each time
        /// the command runs.
        /// </summary>
        public InvertToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Invert";
            this.Category = CommandCategory.Annotation;
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Sets the invert tool in the shared app settings.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Invert;
            // Completed comes back even when invert was already the active tool.
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
