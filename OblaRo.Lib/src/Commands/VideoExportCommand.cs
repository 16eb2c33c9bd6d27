using System;
using System.Collections.Generic;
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
/// Interface for the <see cref="VideoExportCommand"/>.
/// </summary>
public interface IVideoExportCommand : ICommand<IRecordCommandParameter> { }


/// <summary>
/// Uses <see cref="IVideoExportViewModel"/> to export clips, scripts and designation scenes as video.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IVideoExportCommand))]
public class VideoExportCommand : RecordCommandBase<IRecordCommandParameter>, IVideoExportCommand
{
  private readonly Func<ICaseContext, IVideoExportViewModel> _exportModelFactory;
  private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;


  // [.ctor]
  public VideoExportCommand(
    Func<ICaseContext, IVideoExportViewModel> exportModelFactory,
    Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory,
    ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Export Video";
    _exportModelFactory = exportModelFactory;
    _exportContextFactory = exportContextFactory;

    InvalidatesWhen.RecordSelectionChanged = true;
    IsLongRunning = true;
    HasResults = true;
  }


  protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
  {
    return GetRecordsToExport(param).Count > 0;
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

      // The dialog stores its choices (encoding, captions, separation) in the app's export
      // settings, so the clone is taken after it closes.
      var exportSettings = this.CommandContext.AppSettings.Export.Clone();
      var exportContext = _exportContextFactory(exportSettings, caseContext);
      var directory = vm.OutputFolderPath;

      // Each kind of record has its own video format; with captions ticked, its caption format
      // writes beside it (clips have none, so they give no caption exports).
      var exports = new List<IExport>();
      foreach (var group in records.GroupBy(GetVideoFormat))
      {
        exports.AddRange(await exportContext.CreateExports(group.Key!.Value, group.ToReadOnly(), directory));
        if (exportSettings.IncludeClosedCaptionsInVideo)
          exports.AddRange(await exportContext.CreateExports((group.Key!.Value & ExportFormat.Mask_Type) | ExportFormat.Flag_AsClosedCaptions, group.ToReadOnly(), directory));
      }

      if (this.CommandContext.AppSettings.Export.OpenOutputFolder)
      {
        openFolderPath = exports.OfType<IHasPath>().FirstOrDefault()?.Path
          ?? caseContext.CasePaths.ExportsFolder;
      }

      await exportContext.Export(exports.AsReadOnlyArray(), status);

      CommandContext.Messenger.Notify($"Exported {"videos".ToQuantity(exports.Count)}.");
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
  /// The selected records that export as video: designation scenes as they are (so their captions
  /// can be written), other scenes as their attachments.
  /// </summary>
  private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter param)
  {
    return GetRecords<ICaseRecord>(param, false, true)
      .Select(r => r is ISceneRecord { Attachment: Designation } ? r : r.GetAttachmentOrSelf(true))
      .Where(r => GetVideoFormat(r) != null)
      .ToReadOnly();
  }

  private static ExportFormat? GetVideoFormat(ICaseRecord record) => record switch
  {
    DesignationScript => ExportFormat.DesignationScriptsAsVideo,
    MediaScript => ExportFormat.MediaScriptsAsVideo,
    ISceneRecord { Attachment: Designation } => ExportFormat.DesignationScenesAsVideo,
    IClipRecord => ExportFormat.ClipsAsVideo,
    _ => null
  };
}
