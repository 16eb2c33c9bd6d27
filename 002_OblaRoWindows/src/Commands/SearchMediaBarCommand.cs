using System.Linq;
using System.Windows.Controls;
using OblaRo.Commands;
using OblaRo.Services;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Views;

namespace OblaRo.Windows.Commands
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ISearchMediaBarCommand))]
    public class SearchMediaBarCommand : OblaRo.Commands.SearchMediaBarCommand
    {
        public SearchMediaBarCommand(ICommandContext commandContext)
            : base(commandContext)
        {
        }

        protected override CommandResult Do(string parameter)
        {
            // Returns Cancelled if the main window is not a MainView or the box is not found.
            var mainWindow = WindowsHelper.FindMainWindow() as MainView;
            if (mainWindow == null)
                return CommandResult.Cancelled;

            // Only a visible box with this name is taken, so a hidden copy in the tree is skipped.
            var searchMediaBar = mainWindow.FindVisualChildren<TextBox>(t => t.IsVisible && t.Name == nameof(MainView.SearchMediaBarField)).FirstOrDefault();
            if (searchMediaBar == null)
                return CommandResult.Cancelled;

            // A blank or whitespace term leaves the current text and only moves focus.
            if (!string.IsNullOrWhiteSpace(parameter))
                searchMediaBar.Text = parameter;

            searchMediaBar.Focus();

            return CommandResult.Completed;
        }
    }
}
