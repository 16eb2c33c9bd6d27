using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Drawing;


namespace OblaRo.Commands.Annotations;


public interface IEllipseToolCommand : ICommand { }

/// <summary>
/// Selects the ellipse tool in the shared presentation tool settings. No undo step is recorded.
/// </summary>
[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IEllipseToolCommand ) )]
public class EllipseToolCommand : PresentationCommandBase, IEllipseToolCommand
{

    public EllipseToolCommand( ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Ellipse";
        Category = CommandCategory.Annotation;
    }


    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // Writing the setting changes the tool for every canvas that reads these settings.
        this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Ellipse;
        return Task.FromResult( CommandResult.Completed );
    }
}
