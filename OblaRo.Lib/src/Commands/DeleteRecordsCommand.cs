using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="DeleteRecordsCommand"/>.
/// </summary>
public interface IDeleteRecordsCommand : ICommand<IDeleteRecordsCommandParameter> { }


/// <summary>
/// Deletes the selected records from the case (or, in a notebook, their entries), after asking
/// unless the parameter suppresses the prompt; with <see cref="IDeleteRecordsCommandParameter.DeleteFiles"/>
/// the records' own files go too.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDeleteRecordsCommand))]
public class DeleteRecordsCommand : RecordCommandBase<IDeleteRecordsCommandParameter>, IDeleteRecordsCommand
{
  // [.ctor]
  public DeleteRecordsCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Delete";
  }


  protected override async Task<CommandResult> ExecuteOverride(IDeleteRecordsCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
  {
    // Attachments are not followed: in a notebook the entries are what gets removed.
    var records = GetRecords<ICaseRecord>(param, false, true);

    // Annotations that other records still share stay when the caller asks so.
    if (param?.DoNotDeleteSharedAnnotations == true)
    {
      records = records.Where(r => r is not IAnnotationRecord a || !a.HasSharedAnnotations()).ToReadOnly();
    }

    if (records.Count == 0)
    {
      return CommandResult.Cancelled;
    }

    var deleteFiles = param?.DeleteFiles == true;

    if (param?.SuppressConfirmationPrompt != true)
    {
      var what = records.Count == 1 ? $"'{records[0].GetLabel()}'" : "item".ToQuantity(records.Count);
      var message = param?.IsDeletingFromNotebook == true
        ? $"Remove {what} from the notebook?"
        : $"Delete {what} from the case?";

      if (deleteFiles || param?.IsFileDeletionRequired == true)
      {
        message += " Their files will be deleted permanently.";
      }

      var confirm = MessageBox.QuestionWithCancel(message, DisplayName, DisplayName, "Cancel");
      if (await CommandContext.NavigationService.ShowMessageDialog(confirm) != DialogResult.Yes)
      {
        return CommandResult.Cancelled;
      }
    }

    // Paths are taken while the records still exist. A page of a document that keeps its pages in
    // one file has no file of its own to delete unless the document goes too.
    var files = deleteFiles
      ? records.OfType<IRecordWithFile>()
          .Where(r => !(r is IL2Media { Parent: IL1MediaWithFile { IsFileShared: true } parent } && !records.Any(p => p.IsEquivalent(parent))))
          .Select(r => r.GetAbsoluteFilePath())
          .Where(p => !string.IsNullOrEmpty(p))
          .Distinct()
          .ToReadOnly()
      : ReadOnlyArray<string>.Empty;

    status.Message = $"Deleting {"item".ToQuantity(records.Count)}...";

    using (var repo = await caseContext.Repository.OpenReadWrite())
    {
      await repo.Delete(records);
      await repo.CommitChanges();
    }

    foreach (var file in files)
    {
      if (CommandContext.FileManager.IsFile(file))
      {
        await CommandContext.FileManager.DeleteWithRetries(file);
      }
    }

    if (param?.SuppressNotifications != true)
    {
      CommandContext.Messenger.Notify(param?.IsDeletingFromNotebook == true
        ? $"Removed {"item".ToQuantity(records.Count)}."
        : $"Deleted {"item".ToQuantity(records.Count)}.");
    }

    return CommandResult.Completed;
  }
}
