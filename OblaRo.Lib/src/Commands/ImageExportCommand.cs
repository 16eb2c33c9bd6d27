/*
 * Exports the selected media as PNG images, or exports the selected notebooks when no supported
 * media are selected. GetRecordsToExport supplies the records both for CanExecuteOverride and at
 * the start of ExecuteOverride. The image export view model then confirms the export and provides
 * the final records and the output folder. An export context built from a clone of the export
 * settings creates and runs the PNG exports. Cancellation returns a cancelled result, other
 * exceptions are logged and returned as handled, and the finally block opens the chosen folder.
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
/// Interface for the <see cref="ImageExportCommand"/>.
/// </summary>
public interface IImageExportCommand : IRecordCommand { }


/// <summary>
/// Uses <see cref="IImageExportViewModel"/> to export media items as images.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IImageExportCommand))]
public class ImageExportCommand : RecordCommandBase<IRecordCommandParameter>, IImageExportCommand
{
  /// <summary>
  /// Called once per execution, so each run gets a fresh view model bound to the current case.
  /// </summary>
  private readonly Func<ICaseContext, IImageExportViewModel> _exportModelFactory;
  private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;


  // [.ctor]
  public ImageExportCommand(
    Func<ICaseContext, IImageExportViewModel> exportModelFactory,
    Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory,
    IMediaProvider mediaProvider,
    ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Export Images";
    MediaProvider = mediaProvider;
    _exportModelFactory = exportModelFactory;
    _exportContextFactory = exportContextFactory;

    InvalidatesWhen.RecordSelectionChanged = true;
    IsLongRunning = true;
    HasResults = true;
  }


  // [HELPERS]

  protected IMediaProvider MediaProvider { get; }


  protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
  {
    var records = GetRecordsToExport(param);

    // Enabled only when the selection holds supported media or at least one notebook.
    return records.Count > 0;
  }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = GetRecordsToExport(param);

    string openFolderPath = string.Empty;

    try
    {
      var vm = _exportModelFactory(caseContext);
      vm.Records = records;

      if (await vm.ShowDialog() != DialogResult.Yes)
      {
        CommandContext.Messenger.Notify("Export cancelled.");
        return CommandResult.Cancelled;
      }

      // The records actually exported come from the view model, so they reflect the dialog's state
      // and not the selection passed in.
      records = await vm.GetRecordsToExport();

      var exportSettings = this.CommandContext.AppSettings.Export.Clone();
      var exportContext = _exportContextFactory(exportSettings, caseContext);
      // Passed to CreateExports, so the output location comes from the dialog.
      var directory = vm.OutputFolderPath;
      // The format is fixed to PNG whatever the selected records are.
      var format = ExportFormat.ImagesAsPng;

      if (format.TryGetCaption(records, out var caption))
      {
        status.Title = caption;
      }

      // There is no empty check here, so zero exports still proceeds and reports "Exported 0
      // images.".
      var exports = await exportContext.CreateExports(format, records, directory);

      if (this.CommandContext.AppSettings.Export.OpenOutputFolder)
      {
        openFolderPath = exports.OfType<IHasPath>().FirstOrDefault()?.Path
          ?? caseContext.CasePaths.ExportsFolder;
      }

      await exportContext.Export(exports, status);

      // Counts the exports created, not the records.
      CommandContext.Messenger.Notify($"Exported {"images".ToQuantity(exports.Count)}.");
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
  /// Returns a set of records to export.
  /// </summary>
  private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter param)
  {
    // Reads from the broader selection, not only the records passed in the parameter.
    var mediaRecords = GetRecords<IMediaRecord>(param, false, true);
    var allowedTypes = new MediaType[] {
      MediaType.Document,
      MediaType.Page,
      MediaType.Treatment,
      MediaType.MediaScript,
      MediaType.MediaScene,
      MediaType.TimelineScript,
      MediaType.TimelineScene
    };

    // Keeps only media whose type is one of the seven listed. For example, a Page plus a media of
    // an unlisted type yields just the Page.
    var supportedMedia = mediaRecords
      .Where(m => m.MediaType.EqualsAny(allowedTypes))
      .ToReadOnly();

    if (supportedMedia.Any())
    {
      return supportedMedia;
    }
    else
    {
      // When no media match, falls back to selected notebooks, which may also be empty.
      return GetRecords<Notebook>(param, false, true);
    }
  }

}
