/*
 * Exports the selected media records and container notebooks as raw files into a folder chosen by
 * the user. GetRecordsToExport builds the candidate set, and CanExecuteOverride also uses it to
 * enable the command. ExecuteOverride shows the export dialog and lets it narrow the set. It then
 * builds exports through an export context made from a clone of the export settings and runs them
 * with progress reported on the status. The output folder is opened afterwards when the settings
 * ask for it.
 */
using Humanizer;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;

namespace OblaRo.Commands;

public interface IMediaExportCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaExportCommand))]
public class MediaExportCommand : RecordCommandBase<IRecordCommandParameter>, IMediaExportCommand
{
    /// <summary>
    /// Invoked on each run, so every export gets a fresh dialog model bound to the current case.
    /// </summary>
    private readonly Func<ICaseContext, IMediaFileExportViewModel> _exportModelFactory;
    private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;

    public MediaExportCommand(Func<ICaseContext, IMediaFileExportViewModel> exportModelFactory
        , Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory
        , IMediaProvider mediaProvider
        , ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Export Media";
        MediaProvider = mediaProvider;

        _exportModelFactory = exportModelFactory;
        _exportContextFactory = exportContextFactory;

        // Availability depends on the selection, so it is re-evaluated whenever the record
        // selection changes.
        InvalidatesWhen.RecordSelectionChanged = true;
        IsLongRunning = true;
        HasResults = true;
    }

    protected IMediaProvider MediaProvider { get; }

    protected override bool CanExecuteOverride(IRecordCommandParameter? param, ICaseContext caseContext)
    {
        return GetRecordsToExport(param).Count > 0;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter? param, ICaseContext caseContext, IExecutionStatus status)
    {
        IReadOnlyArray<ICaseRecord> records = GetRecordsToExport(param);

        // Assigned only once the exports exist. Because the finally block reads it, the folder
        // still opens when the export itself later throws.
        string openFolderPath = string.Empty;

        try
        {
            IMediaFileExportViewModel vm = _exportModelFactory.Invoke(caseContext);
            vm.Records = records;

            if (await vm.ShowDialog() != DialogResult.Yes)
            {
                CommandContext.Messenger.Notify("Export cancelled.");
                return CommandResult.Cancelled;
            }

            // The dialog can return a different record set from the one it was given, so the
            // export uses its result.
            records = await vm.GetRecordsToExport();

            ExportSettings exportSettings = CommandContext.AppSettings.Export.Clone();
            IExportContext exportContext = _exportContextFactory.Invoke(exportSettings, caseContext);
            string rootExportFolder = vm.OutputFolderPath;
            // The format is fixed. The dialog does not choose it.
            ExportFormat format = ExportFormat.AudiovisualsAndDocumentsAsRawFile;

            if (format.TryGetCaption(records, out string caption))
            {
                status.Title = caption;
            }

            IReadOnlyArray<IExport> exports = await exportContext.CreateExports(format, records, rootExportFolder);
            if (CommandContext.AppSettings.Export.OpenOutputFolder)
            {
                // The first export that has a path is opened; with none, the case exports folder
                // is opened instead.
                openFolderPath = exports.OfType<IHasPath>().FirstOrDefault()?.Path ?? caseContext.CasePaths.ExportsFolder;
            }

            await exportContext.Export(exports, status);
            CommandContext.Messenger.Notify($@"Exported {"media files".ToQuantity(exports.Count)}.");
        }
        catch (OperationCanceledException)
        {
            return CommandResult.Cancelled;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and marked as handled on the status. It is returned as a
            // handled-exception result rather than rethrown.
            status.Message = $"Export completed with errors.";
            status.AreExceptionsHandled = true;
            Log.Error($"Export completed with errors.", LogAspect.IO_Export, ex.ToString());
            return CommandResult.FromHandledException(ex);
        }
        finally
        {
            if (!string.IsNullOrEmpty(openFolderPath))
            {
                // Runs on completion, cancellation and error alike, but only when a folder path
                // was set.
                _ = await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
            }
        }

        return CommandResult.Completed;
    }

    private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter? param)
    {
        List<ICaseRecord> records = new();

        // Only notebooks flagged as containers are taken. They come first in the result, ahead of
        // the media records.
        List<Notebook> container = GetRecords<Notebook>(param, false, true)
            .Where(n => n is { IsContainer: true })
            .ToList();

        records.AddRange(container);

        var mediaRecords = GetRecords<IMediaRecord>(param);
        // Media of any other type is left out of the export, and so from the enabled check.
        MediaType[] allowedTypes = new[]
        {
            MediaType.Document, MediaType.Audiovisual, MediaType.Page, MediaType.Treatment, MediaType.AudiovisualSegment, MediaType.Clip
        };

        var filtered = mediaRecords.Where(m => allowedTypes.Contains(m.MediaType));
        records.AddRange(filtered);

        return records.ToReadOnly();
    }
}
