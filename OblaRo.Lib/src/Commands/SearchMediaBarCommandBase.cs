/*
 * Base for string-parameter commands that search the media bar. It names the command and allows it
 * only while the navigation service reports the media bar as visible. Subclasses supply the
 * execution.
 */
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands;

/******************************************************************************/
public abstract class SearchMediaBarCommandBase : Command<string>, ISearchMediaBarCommand
{
    /**************************************************************************/
    public SearchMediaBarCommandBase(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Find in Media Bar";
    }

    /**************************************************************************/
    protected override bool CanExecuteOverride(string? parameter)
    {
        // Searching only makes sense while the media bar is shown; otherwise the command is
        // disabled.
        return CommandContext.NavigationService.MediaBar.IsVisible;
    }
}
