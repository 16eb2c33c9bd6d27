/*
 * Passes the work to the registered publish command, first making sure its parameter asks for the
 * single active pane to be published in full layout. Whether this command can run is taken from
 * that command's CanExecute, so the two are enabled and disabled together. A parameter that
 * already requests full layout is passed on unchanged; any other, including null, is replaced by a
 * new one.
 */
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

public interface IPublishFullCommand : ICommand<IPublishCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPublishFullCommand))]
public class PublishFullCommand : RecordCommandBase<IPublishCommandParameter>, IPublishFullCommand
{
    #region Construction

    public PublishFullCommand(ICommandContext commandContext) : base(commandContext)
    {
        // Runs the publish command with the active pane forced to full layout.
        this.DisplayName = "Unsplit and Publish";

        this.DisplayNameMultiLine = "Unsplit and Publish";
        this.Category = CommandCategory.Presentation;

        this.InvalidatesWhen.PresentationModeChanged = true;
    }

    #endregion


    #region Interface Implementations

    //
    // RecordCommandBase
    //

    protected override bool CanExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext)
    {
        return this.CommandContext.CommandManager.Commands.Presentation.Publish.CanExecute(param);
    }


    //
    // Command<IPublishCommandParameter>
    //

    protected override Task<CommandResult> ExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext, IExecutionStatus status)
    {
        // The only difference between this command and the normal publish command
        // is that we turn on PublishSinglePaneAsFull

        if (param is not { PublishSinglePaneAsFull: true })
        {
            // A new parameter is built rather than the caller's being changed. Its other settings
            // are copied, and when the parameter is null they default to FindRecordsIfNone true,
            // MinCount 1, MaxCount int.MaxValue and no records.
            param = new PublishCommandParameter()
            {
                PublishSinglePaneAsFull = true,
                FindRecordsIfNone = param?.FindRecordsIfNone ?? true,
                MaxCount = param?.MaxCount ?? int.MaxValue,
                MinCount = param?.MinCount ?? 1,
                Records = param?.Records,
            };
        }

        // The publish command's own checks and its full-layout branches then apply, including the
        // cancellation when already on air.
        return this.CommandContext.CommandManager.Commands.Presentation.Publish.Execute(param);
    }

    #endregion
}
