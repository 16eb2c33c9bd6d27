/*
 * Adds the selected media records to the target notebook through the presentation navigation
 * service and, depending on the media bar setting, asks the media bar to show the last added item.
 * Unlike the L1 variant, it passes the selection through as is, without resolving or deduplicating
 * it.
 */
namespace OblaRo.Commands.Presentation;

using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

public interface IAddToTargetNotebookCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddToTargetNotebookCommand))]
public class AddToTargetNotebookCommand : PresentationViewModelCommandBase, IAddToTargetNotebookCommand
{
  public AddToTargetNotebookCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    this.DisplayName = "Add to Target Notebook";
  }

  protected override async Task<CommandResult> ExecuteOverride(
    IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = this.GetRecords<IMediaRecord>(viewModel, true, true);
    if (records.Count == 0)
    {
      // With no selected media records the command reports cancelled and sends nothing.
      return CommandResult.Cancelled;
    }

    var nodes = await this.CommandContext.NavigationService.Presentation.AddToTargetNotebook(records);
    // No returned nodes means a null parent, which skips the scroll below.
    var parent = nodes.FirstOrDefault()?.Parent;
    var scrollIfNotPresenting = this.CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
    // Scrolling happens either always or, under the if-not-presenting setting, only for an
    // IViewerViewModel.
    var scrollToItems =
      (this.CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems) ||
      (scrollIfNotPresenting && viewModel is IViewerViewModel);

    if (parent != null && scrollToItems)
    {
      var message = new ShowInMediaBarMessage(nodes.Last(), parent, false, true, true, true);
      // Fire-and-forget send: the command does not wait for the media bar, and any fault is
      // logged.
      this.CommandContext.Messenger.SendAsync(message).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    return CommandResult.Completed;
  }
}
