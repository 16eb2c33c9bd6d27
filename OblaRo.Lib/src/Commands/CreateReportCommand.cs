/*
 * Runs report creation for a set of case records. CanExecuteOverride requires settings and a
 * record list, then asks a freshly built report context whether those records are valid.
 * ExecuteOverride shows a settings dialog, and the settings the user confirms drive the rest of
 * the run. It makes sure the reports folder exists, creates the reports, stores the settings back
 * into the app's reporting settings and can then open the output. Closing the dialog without
 * confirming throws OperationCanceledException, which becomes a Cancelled result.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Reporting;

namespace OblaRo.Commands;

public interface ICreateReportCommand : ICommand<ICreateReportCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICreateReportCommand))]
public class CreateReportCommand : RecordCommandBase<ICreateReportCommandParameter>, ICreateReportCommand {
    private readonly Func<ICaseContext, IObjectionReportViewModel> _createObjectionReportModelFactory;
    private readonly Func<ICaseContext, IDesignationsReportViewModel> _createDesignationReportModelFactory;
    /// <summary>
    /// The report-context factory is invoked on every call, so each check and each run gets its own
    /// context built from the settings it is given.
    /// </summary>
    private readonly Func<ReportTypeSettings, ICaseContext, IReportContext> _reportContextFactory;

    public CreateReportCommand(Func<ReportTypeSettings, ICaseContext, IReportContext> reportContextFactory, Func<ICaseContext, IDesignationsReportViewModel> createDesignationReportModelFactory, Func<ICaseContext, IObjectionReportViewModel> createObjectionReportModelFactory, ICommandContext commandContext) : base(commandContext) {
        _createDesignationReportModelFactory = createDesignationReportModelFactory;
        _createObjectionReportModelFactory = createObjectionReportModelFactory;
        _reportContextFactory = reportContextFactory;
        DisplayName = @"Create Report";
        IsLongRunning = true;
        HasResults = true;
    }

    protected override bool CanExecuteOverride(ICreateReportCommandParameter? param, ICaseContext caseContext) {
        var settings = param?.Settings;
        if (settings == null) {
            return false;
        }

        // Each record is mapped through GetAttachmentOrSelf(true), and only the ICaseRecord
        // results are kept. A missing Records list disables the command.
        var records = param?.Records?.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnlyWhereOfType<ICaseRecord>();
        if (records == null) {
            return false;
        }

        return _reportContextFactory.Invoke(settings, caseContext).HasValidRecords(records);
    }

    protected override async Task<CommandResult> ExecuteOverride(ICreateReportCommandParameter? param, ICaseContext caseContext, IExecutionStatus status) {
        try {
            // A null parameter falls back to an empty array, so the dialog can still open.
            var records = param?.Records.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnlyWhereOfType<ICaseRecord>() ?? ReadOnlyArray<ICaseRecord>.Empty;
            // The settings returned by the dialog, not param.Settings, are used from here on.
            var settings = await ShowDialog(records, param?.Settings, caseContext, status);

            var folder = caseContext.CasePaths.ReportsFolder;
            CommandContext.FileManager.EnsureFolder(folder);

            var reportContext = _reportContextFactory.Invoke(settings, caseContext);
            var results = await reportContext.CreateReports(records, status);

            // This line is reached only after CreateReports returns, so a cancelled or failing run
            // leaves the stored reporting settings unchanged.
            settings.CopyTo(CommandContext.AppSettings.Reporting);

            if (settings.ShowInFilesystem) {
                // Only the first result that FileManager reports as a file is revealed in the
                // shell. ShowInViewer, by contrast, opens every result path.
                var firstResult = results.FirstOrDefault(CommandContext.FileManager.IsFile);
                if (firstResult != null) {
                    CommandContext.FileManager.OpenInShell(firstResult);
                }
            }

            if (settings.ShowInViewer) {
                foreach (var resultPath in results) {
                    CommandContext.FileManager.OpenInDefaultApp(resultPath);
                }
            }
        } catch (OperationCanceledException) {
            CommandContext.Messenger.Notify(@"Report cancelled.");
            return CommandResult.Cancelled;
        }

        return CommandResult.Completed;
    }

    private async Task<ReportTypeSettings> ShowDialog(IReadOnlyArray<ICaseRecord> records, ReportTypeSettings? settings, ICaseContext caseContext, IExecutionStatus status) {
        // ObjectionReportSettings selects the objection dialog. Any other settings, including
        // null, go to the designations dialog.
        if (settings is ObjectionReportSettings ros) {
            var ovm = _createObjectionReportModelFactory.Invoke(caseContext);
            ovm.Records = records;
            ovm.InitialSettings = ros;
            if (await ovm.ShowDialog() != DialogResult.Yes) {
                throw new OperationCanceledException();
            }

            // The dialog's display name becomes the status title, or an empty string when it is
            // null.
            status.Title = ovm.DisplayName ?? string.Empty;
            return ovm.OutputSettings;
        } else {
            var vm = _createDesignationReportModelFactory.Invoke(caseContext);
            vm.Records = records;
            vm.InitialSettings = settings;
            if (await vm.ShowDialog() != DialogResult.Yes) {
                throw new OperationCanceledException();
            }

            status.Title = vm.DisplayName ?? string.Empty;
            return vm.OutputSettings;
        }
    }
}
