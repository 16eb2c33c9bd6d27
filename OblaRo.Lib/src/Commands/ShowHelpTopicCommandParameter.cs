/*
 * Carries a single HelpTopic as a parameter for the help command.
 */
namespace OblaRo.Commands;

/******************************************************************************/
public class ShowHelpTopicCommandParameter : IShowHelpTopicCommandParameter
{
    public HelpTopic Topic { get; set; }
}
