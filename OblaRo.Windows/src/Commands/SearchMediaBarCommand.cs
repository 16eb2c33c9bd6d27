/*
 * Moves keyboard focus to the main window's visible text box named "SearchMediaBarField", first
 * filling it with the command parameter when one is given. The execute hook sends the work to the
 * main thread dispatcher. There, Do finds the main window and then the box, returning Cancelled if
 * either is missing and Completed otherwise.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using OblaRo.Commands;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Views;

namespace OblaRo.Windows.Commands
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ISearchMediaBarCommand))]
    public class SearchMediaBarCommand : OblaRo.Commands.SearchMediaBarCommand
    {
        public SearchMediaBarCommand(ICommandContext commandContext)
            : base(commandContext)
        {
        }

        // The text box is the UI thread's, so the command's work runs there.
        protected override Task<CommandResult> ExecuteOverride(string parameter, IExecutionStatus status)
            => CommandContext.MainThreadDispatcher.InvokeAsync(() => Do(parameter));

        private CommandResult Do(string parameter)
        {
            var mainWindow = WindowHelper.FindMainWindow() as MainView;
            if (mainWindow == null)
                return CommandResult.Cancelled;

            var searchMediaBar = mainWindow.FindVisualChildren<TextBox>(t => t.IsVisible && t.Name == "SearchMediaBarField").FirstOrDefault();
            if (searchMediaBar == null)
                return CommandResult.Cancelled;

            // A null, empty or whitespace parameter keeps the box's current text, so the command
            // only focuses it.
            if (!string.IsNullOrWhiteSpace(parameter))
                searchMediaBar.Text = parameter;

            searchMediaBar.Focus();

            return CommandResult.Completed;
        }
    }
}
