/*
 * Adds the L1 media found for each selected record to the target notebook through the presentation
 * navigation service. Then, depending on the media bar setting, it asks the media bar to show the
 * last added item. A selected record counts if it is a media record itself or a notebook with an
 * attachment. Each such record is resolved to its L1 media, and equivalent duplicates are dropped
 * before the add.
 */
namespace OblaRo.Commands.Presentation;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

public interface IAddL1MediaToTargetNotebookCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddL1MediaToTargetNotebookCommand))]
public class AddL1MediaToTargetNotebookCommand : PresentationViewModelCommandBase, IAddL1MediaToTargetNotebookCommand
{
  public AddL1MediaToTargetNotebookCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    this.DisplayName = "Add Document to Target Notebook";
    this.DisplayNameMultiLine = $"Add Document{Str.Nl}to Target Notebook";
  }

  protected override async Task<CommandResult> ExecuteOverride(
    IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = this.GetRecords<ICaseRecord>(viewModel, false, true);
    if (records.Count == 0)
    {
      // An empty selection ends as cancelled rather than completed, so nothing is added and no
      // scroll message is sent.
      return CommandResult.Cancelled;
    }

    var l1s = new List<IMediaRecord>();
    foreach (var record in records)
    {
      // A record that is neither media nor a notebook, or a notebook without an attachment, gives
      // null here and is skipped by the check below.
      var media = record as IMediaRecord ?? (record as Notebook)?.Attachment;
      var l1 = media?.FindL1Media();
      // Two selected records that resolve to equivalent L1 media add that media only once.
      if (l1 != null && !l1s.ContainsEquivalent<IMediaRecord>(l1))
      {
        l1s.Add(l1);
      }
    }

    var nodes = await this.CommandContext.NavigationService.Presentation.AddToTargetNotebook(l1s.AsReadOnlyArray());
    // The parent comes from the first returned node; with no nodes it is null and the scroll step
    // is skipped.
    var parent = nodes.FirstOrDefault()?.Parent;
    var scrollIfNotPresenting = this.CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
    // ScrollToManuallyAddedItems always scrolls, while ScrollToManuallyAddedItemsIfNotPresenting
    // scrolls only when the view model is an IViewerViewModel.
    var scrollToItems =
      (this.CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems) ||
      (scrollIfNotPresenting && viewModel is IViewerViewModel);

    if (parent != null && scrollToItems)
    {
      var message = new ShowInMediaBarMessage(nodes.Last(), parent, false, true, true, true);
      // The message is not awaited, so the command completes at once, and a faulted send is logged
      // rather than thrown.
      this.CommandContext.Messenger.SendAsync(message).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    return CommandResult.Completed;
  }
}
