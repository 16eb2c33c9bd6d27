/*
 * Exports case records through a dialog view model and an export context, both built on each run
 * from injected factories that take the case context. CanExecuteOverride and ExecuteOverride both
 * narrow the parameter's records with GetCompatibleRecords. Execution then lets the dialog change
 * the records and the format, builds exports from a clone of the app export settings, runs them,
 * and reports the outcome through the messenger. Cancellation returns a cancelled result, and
 * other exceptions are logged and returned as handled. The finally block opens the output folder
 * whenever a path was chosen, even after an error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="ExportCommand"/>.
/// </summary>
public interface IExportCommand : IRecordCommand
{
  /// <summary>Command to export records.</summary>
  Task<CommandResult> Execute(ExportFormat format);
}


/// <summary>
/// Uses <see cref="IExportViewModel"/> to export records.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IExportCommand))]
public class ExportCommand : RecordCommandBase<IExportCommandParameter>, IExportCommand
{
  private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;
  private readonly Func<ICaseContext, IExportViewModel> _exportModel;


  // [.ctor]
  public ExportCommand(
    Func<ICaseContext, IExportViewModel> exportModel,
    Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory,
    ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Export";

    _exportModel = exportModel;
    _exportContextFactory = exportContextFactory;

    InvalidatesWhen.RecordSelectionChanged = true;
    IsLongRunning = true;
    HasResults = true;
  }

  /// <summary>
  /// Exports the selected records in the given format.
  /// </summary>
  public Task<CommandResult> Execute(ExportFormat format) => Execute(new ExportCommandParameter { Format = format });


  protected override bool CanExecuteOverride(IExportCommandParameter param, ICaseContext caseContext)
  {
    var records = GetCompatibleRecords(param);
    // Exhibit-list formats may run with no compatible records. Any other format, or a null
    // parameter, needs at least one record.
    var exportLists = param is not null && param.Format.IsExhibitList();

    return (exportLists || records.Count > 0);
  }

  protected override async Task<CommandResult> ExecuteOverride(IExportCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = GetCompatibleRecords(param);
    // A null parameter yields ExportFormat.None.
    var format = param?.Format ?? ExportFormat.None;

    // Stays empty unless the open-output-folder setting is on and exports were created; the
    // finally block reads it.
    string openFolderPath = string.Empty;

    try
    {
      var exportModel = _exportModel(caseContext);
      exportModel.Records = records;
      exportModel.Format = format;

      if (await exportModel.ShowDialog() != DialogResult.Yes)
      {
        CommandContext.Messenger.Notify("Export cancelled.");
        return CommandResult.Cancelled;
      }

      // The dialog may change both the selection and the format, so its values replace the local
      // ones for the rest of the run.
      records = exportModel.Records;
      format = exportModel.Format;

      if (format.TryGetCaption(records, out var caption))
      {
        status.Title = caption;
      }

      var exportSettings = this.CommandContext.AppSettings.Export.Clone();
      var exportContext = _exportContextFactory(exportSettings, caseContext);
      var exports = await exportContext.CreateExports(format, records);

      // An empty export list is reported as a cancellation, not as an error.
      if (exports.Count == 0)
      {
        CommandContext.Messenger.Notify("Export cancelled.");
        return CommandResult.Cancelled;
      }

      if (this.CommandContext.AppSettings.Export.OpenOutputFolder)
      {
        // Takes the path of the first export that exposes one. If there is none, or that path is
        // null, it falls back to the case exports folder.
        openFolderPath = exports.OfType<IHasPath>().FirstOrDefault()?.Path
          ?? caseContext.CasePaths.ExportsFolder;
      }

      // The folder path is already set at this point, so the folder still opens if Export throws.
      await exportContext.Export(exports, status);

      if (format.IsExhibitList())
      {
        CommandContext.Messenger.Notify("Export complete.");
      }
      else
      {
        // The count comes from the records, not the exports; for example, 3 records gives
        // "Exported 3 items.".
        CommandContext.Messenger.Notify($"Exported {"items".ToQuantity(records.Count)}.");
      }
    }
    catch (OperationCanceledException)
    {
      return CommandResult.Cancelled;
    }
    catch (Exception ex1)
    {
      status.Message = "Export completed with errors.";
      status.AreExceptionsHandled = true;
      Log.Error("Export completed with errors.", LogAspect.IO_Export, ex1.ToString());

      return CommandResult.FromHandledException(ex1);
    }
    finally
    {
      if (!string.IsNullOrEmpty(openFolderPath))
      {
        await this.CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
      }
    }

    return CommandResult.Completed;
  }


  /// <summary>
  /// Returns the compatible records of the parameters.
  /// </summary>
  private IReadOnlyArray<ICaseRecord> GetCompatibleRecords(IExportCommandParameter param)
  {
    var format = param?.Format ?? ExportFormat.None;

    if (format.IsExhibitList())
    {
      return GetRecords<ICaseRecord>(param, true, true);
    }

    // If the command is _not_ a generic one, or all the records that were
    // passed in match, then we'll export only those records.
    var commandRecords = GetRecords<ICaseRecord>(param, true, true);

    // Keeps the parameter's records only if they all share one runtime type and the format accepts
    // the first. An empty list has zero distinct types, so index 0 is never read.
    if (commandRecords.SelectDistinctToArray(r => r.GetType()).Length == 1
      && format.IsCompatible(commandRecords[0]))
    {
      return commandRecords;
    }

    // If the command is generic, we'll export all the selected records that match.
    var selectedRecords = GetRecords<ICaseRecord>(param, false, true);

    // The same test is applied to the broader selection.
    if (selectedRecords.SelectDistinctToArray(r => r.GetType()).Length == 1
      && format.IsCompatible(selectedRecords[0]))
    {
      return selectedRecords;
    }

    // When neither set passes, the result is empty, so CanExecuteOverride fails unless the format
    // is an exhibit list.
    return ReadOnlyArray<ICaseRecord>.Empty;
  }

}
