/*
 * Brings back the most recently used drawing tool instead of a fixed one, reading and writing the
 * same shared tool settings, then reports Completed.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Drawing;


namespace OblaRo.Commands.Annotations;


public interface IDrawingToolCommand : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IDrawingToolCommand ) )]
public class DrawingToolCommand : PresentationCommandBase, IDrawingToolCommand
{

    public DrawingToolCommand( ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Draw";
        Category = CommandCategory.Annotation;
    }


    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // The result depends on what MostRecentDrawingTool holds at the moment the command runs.
        // This command only reads that value and never changes it.
        this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = this.CommandContext.AppSettings.Presentation.ToolSettings.MostRecentDrawingTool;
        return Task.FromResult( CommandResult.Completed );
    }
}
