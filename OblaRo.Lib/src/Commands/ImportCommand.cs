/*
 * Imports files into a case. Paths come from the parameter or from an open-file dialog, some
 * formats are reviewed in a second dialog, and the import then runs through an import context
 * built on each run. The selected record becomes the import parent only when exactly one record is
 * selected and it is an IParentRecord; the file-dialog path and the review dialog can clear or
 * replace it. Afterward, exceptions collected on the status, other than cancellations, are listed
 * in a file-status dialog. An exception thrown out of the run is logged and returned as handled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="ImportCommand"/>.
/// </summary>
public interface IImportCommand : IRecordCommand, ICommand<IImportCommandParameter>
{
  /// <summary>
  /// The implementation wraps the format in a new parameter with no paths set, so execution opens
  /// the file dialog.
  /// </summary>
  Task<CommandResult> Execute(ImportFormat format);
}


/// <summary>
/// Obtains the file/directory path to import, and then uses the
/// <see cref="ImportContext"/> to execute the import.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IImportCommand))]
public class ImportCommand : RecordCommandBase<IImportCommandParameter>, IImportCommand
{
  private readonly Func<ImportSettings, ICaseContext, IImportContext> _importContextFactory;
  private readonly Func<IImportMediaNameBatesViewModel> _importModel;
  private readonly Func<IFileStatusViewModel> _errorModel;


  // [.ctor]
  public ImportCommand(
    Func<IImportMediaNameBatesViewModel> importModel,
    Func<IFileStatusViewModel> errorModel,
    Func<ImportSettings, ICaseContext, IImportContext> importContextFactory,
    ICommandContext commandContext)
    : base(commandContext)
  {
    _importModel = importModel;
    _importContextFactory = importContextFactory;
    _errorModel = errorModel;

    DisplayName = "Import";
    IsLongRunning = true;
  }

  /// <summary>
  /// Imports in the given format, into the selected record where it takes one.
  /// </summary>
  public Task<CommandResult> Execute(ImportFormat format) => Execute(new ImportCommandParameter { Format = format });


  protected override bool CanExecuteOverride(IImportCommandParameter parameter, ICaseContext caseContext)
  {
    // Always enabled; a None format is rejected inside ExecuteOverride instead.
    return true;
  }

  protected override async Task<CommandResult> ExecuteOverride(IImportCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
  {
    var format = param?.Format ?? ImportFormat.None;

    if (format == ImportFormat.None)
    {
      return CommandResult.Cancelled;
    }

    try
    {
      var records = GetRecords(param, true, true);
      var parent = records.Count == 1 ? records[0] as IParentRecord : null;
      // The parameter cannot be null here, because a null parameter gives ImportFormat.None, which
      // has already returned.
      var paths = param.Paths;

      if (paths is null || paths.Count == 0)
      {
        // Get the path to the file or directory to import.
        var filter = this.CommandContext.FileManager.GetFileFilter(param.Format);
        var caption = this.GetImportCaption(param);

        // When the parameter lists no records of its own, the parent found through the selection
        // is dropped. This happens only on the file-dialog path; supplied paths keep the parent.
        if (param?.Records is null || param?.Records.Count == 0)
        {
          parent = null;
        }

        var result = await this.CommandContext.NavigationService.ShowOpenFileDialog(
          filter: filter,
          title: caption,
          allowMultiple: true
        );

        if (!result.Result)
        {
          CommandContext.Messenger.Notify("Import cancelled.");
          return CommandResult.Cancelled;
        }

        paths = result.Paths;
      }

      // The dialog can return success with no paths, and supplied paths may already be empty.
      if (paths.Count == 0)
      {
        CommandContext.Messenger.Notify("No import file was selected.");
        return CommandResult.Cancelled;
      }

      // Only the formats in IsDialogNeeded go through review, and that review may change the
      // format, the paths and the parent.
      if (IsDialogNeeded(format))
      {
        var importModel = _importModel();
        importModel.Format = format;
        importModel.Paths = paths;
        importModel.ImportParent = parent;

        if (await importModel.ShowDialog() != DialogResult.Yes)
        {
          CommandContext.Messenger.Notify("Import cancelled.");
          return CommandResult.Cancelled;
        }

        format = importModel.Format;
        paths = importModel.Paths;
        parent = importModel.ImportParent;
      }

      var importSettings = this.CommandContext.AppSettings.Import.Clone();
      var importContext = _importContextFactory(importSettings, caseContext);
      var imports = importContext.CreateImports(format, paths, parent);

      CommandContext.Messenger.Notify("Importing...");

      await importContext.Import(imports, status);

      // Completed with exceptions or other errors.
      if (status.HasErrors)
      {
        var errorModel = _errorModel();
        var errorItems = new List<IFileStatus>();

        // Builds the list of failures to show from the exceptions the import gathered on the
        // status.
        foreach (var ex in status.Exceptions)
        {
          // Ignore cancelled exceptions.
          if (ex is OperationCanceledException || ex.InnerException is OperationCanceledException)
          {
            continue;
          }

          // An exception that implements IFileStatus is shown as is; any other is wrapped in an
          // ImportMessage carrying its message.
          if (ex is IFileStatus fs)
          {
            errorItems.Add(fs);
          }
          else
          {
            errorItems.Add(new ImportMessage
            {
              Message = ex.Message,
            });
          }
        }

        // If every exception was a cancellation, no dialog appears, but the exceptions are still
        // marked handled below.
        if (errorItems.Count > 0)
        {
          errorModel.Items = errorItems.AsReadOnlyArray();
          // For example, 2 items gives "The import completed with 2 errors.".
          errorModel.Status = $"The import completed with {"error".ToQuantity(errorModel.Items.Count)}.";
          errorModel.DisplayName = "Import";

          await errorModel.ShowDialog();
        }

        status.AreExceptionsHandled = true;
      }

      // Sent even after errors were listed.
      CommandContext.Messenger.Notify("Import complete.");
    }
    catch (OperationCanceledException)
    {
      return CommandResult.Cancelled;
    }
    catch (Exception ex1)
    {
      status.Message = "Import completed with errors.";
      status.AreExceptionsHandled = true;
      Log.Error("Import completed with errors.", LogAspect.IO_Import, ex1.ToString());

      return CommandResult.FromHandledException(ex1);
    }

    return CommandResult.Completed;
  }


  /// <summary>
  /// Indicates whether the format requires additional user input (or review).
  /// </summary>
  protected bool IsDialogNeeded(ImportFormat format)
  {
    return format is ImportFormat.MediaNames
      or ImportFormat.MediaBatesNumbers
      or ImportFormat.NotebookHtml
      or ImportFormat.NotebookMarkdown;
  }

  /// <summary>
  /// Returns a suitable caption from import command parameter.
  /// </summary>
  protected string GetImportCaption(IImportCommandParameter param)
  {
    // Masking with Mask_Type maps every variant to its type's caption. A null parameter makes the
    // masked value null, which falls to "Import".
    return (param?.Format & ImportFormat.Mask_Type) switch
    {
      ImportFormat.DesignationScripts => "Import Designations",
      ImportFormat.MediaScripts => "Import Media Scripts",
      ImportFormat.MediaNames => "Import Names",
      ImportFormat.MediaBatesNumbers => "Import Bates Numbers",
      ImportFormat.Notebooks => "Import Notebooks",
      _ => "Import",
    };
  }

}
