/*
 * Opens a help topic in the browser. The topic comes either as a HelpTopic value or wrapped in a
 * parameter object, and any other argument maps to HelpTopic.None.
 */
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowHelpTopicCommand : ICommand<object> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowHelpTopicCommand))]
public class ShowHelpTopicCommand : Command<object>, IShowHelpTopicCommand
{
    /**************************************************************************/
    public ShowHelpTopicCommand(IHelpDirectory help, ICommandContext commandContext)
        : base(commandContext)
    {
        Help = help;
        DisplayName = "Show Help Topic";

        // Needs to work without a license
        ExecutionRequires.ValidLicense = false;
    }
    
    /**************************************************************************/
    protected IHelpDirectory Help { get; }

    /**************************************************************************/
    protected override bool CanExecuteOverride(object param)
    {
        // A null argument disables the command; otherwise it is enabled only if the help directory
        // knows the resolved topic.
        if (param == null)
            return false;

        var topic = param is IShowHelpTopicCommandParameter p ?
            p.Topic : (param is HelpTopic t ? t : HelpTopic.None);

        return Help.HasTopic(topic);
    }
    
    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        object param,
        IExecutionStatus status)
    {
        var topic = param is ShowHelpTopicCommandParameter p ?
            p.Topic : (param is HelpTopic t ? t : HelpTopic.None);

        var uri = Help.GetTopicUri(topic);
        // A topic with no address cancels the command instead of opening the browser.
        if (string.IsNullOrWhiteSpace(uri))
            return CommandResult.Cancelled;

        // The browser command's own result is returned, so its failure or cancellation passes
        // through unchanged.
        return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(uri);
    }
}
