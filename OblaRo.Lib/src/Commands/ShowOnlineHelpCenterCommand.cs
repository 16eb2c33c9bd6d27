/*
 * Opens the online help center. It first tries the ShowHelpTopic command, and if that command
 * cannot handle the topic, it opens the support address in a browser instead.
 */
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.Properties;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowOnlineHelpCenterCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowOnlineHelpCenterCommand))]
public class ShowOnlineHelpCenterCommand : Command, IShowOnlineHelpCenterCommand
{
    public ShowOnlineHelpCenterCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show OblaRo Support Center";
        // Clearing the license requirement lets this command run without a valid license.
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IShowHelpTopicCommand showHelpTopicCommand = CommandContext.CommandManager.Commands.ShowHelpTopic;
        // Whichever command runs, its result is passed straight back as this command's result.
        if (showHelpTopicCommand.CanExecute(HelpTopic.OnlineHelpCenter))
            return await showHelpTopicCommand.Execute(HelpTopic.OnlineHelpCenter);

        //In case the topics haven't been downloaded, just open in a browser as a fallback.
        string url = Resources.App_SupportUri;
        return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(url);
    }
}
