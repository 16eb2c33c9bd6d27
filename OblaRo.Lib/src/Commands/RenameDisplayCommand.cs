/*
 * Creates an edit dialog model for the given display, shows it, and saves the recent-displays list
 * through the presentation service once the user confirms with Yes.
 */
using OblaRo.Threading;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Commands;

public interface IRenameDisplayCommand : ICommand<IDisplay> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRenameDisplayCommand))]
public class RenameDisplayCommand : Command<IDisplay>, IRenameDisplayCommand
{
  /// <summary>
  /// Invoked once per run to obtain the edit dialog model.
  /// </summary>
  private readonly Func<IEditDisplayViewModel> _editDisplayModelFactory;

  public RenameDisplayCommand(Func<IEditDisplayViewModel> editDisplayModelFactory, ICommandContext commandContext) : base(commandContext)
  {
    _editDisplayModelFactory = editDisplayModelFactory;
    this.DisplayName = "Rename Display";
  }

  /// <summary>
  /// A null display, or closing the dialog without Yes, cancels the command. The recent-displays
  /// list is saved only after a confirmed edit.
  /// </summary>
  protected override async Task<CommandResult> ExecuteOverride(IDisplay? display, IExecutionStatus status)
  {
    if (display is null)
      return CommandResult.Cancelled;

    var model = _editDisplayModelFactory();
    // The display is assigned before the dialog is shown, so the dialog opens on this display.
    model.Display = display;
    if (await model.ShowDialog() != DialogResult.Yes)
      return CommandResult.Cancelled;

    this.CommandContext.NavigationService.Presentation.SaveRecentDisplays();
    // Completed is returned only after a confirmed edit and the save.
    return CommandResult.Completed;
  }
}
