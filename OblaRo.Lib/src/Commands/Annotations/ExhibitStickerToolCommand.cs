/*
 * Switches the active canvas tool to the exhibit sticker by writing it into the presentation tool
 * settings; nothing is drawn here, and the command always reports Completed.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Threading.Tasks;

    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Services;
    using OblaRo.Threading;

    public interface IExhibitStickerToolCommand : ICommand { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IExhibitStickerToolCommand))]
    public class ExhibitStickerToolCommand : PresentationCommandBase, IExhibitStickerToolCommand
    {
        public ExhibitStickerToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.Category = CommandCategory.Annotation;
            this.DisplayName = "Exhibit Sticker";
        }

        protected override Task<CommandResult> ExecuteOverride(
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // No view model is involved; the tool choice lives in application settings rather than
            // on a pane.
            this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.ExhibitSticker;
            return Task.FromResult(CommandResult.Completed);
        }
    }
}
