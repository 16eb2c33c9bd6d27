/*
 * Splits one designation script into several, using a settings dialog and the transcript toolkit.
 * The enable check requires exactly one record whose resolved attachment-or-self is a designation
 * script with children. Execution collects the scripts from the parameter and shows the dialog
 * seeded with the source. On Yes, it splits the script and commits the changes within a single
 * read-write repository session.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Data;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

public interface ISplitDesignationListCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISplitDesignationListCommand))]
public class SplitDesignationListCommand : CaseScopedCommand<IRecordCommandParameter>, ISplitDesignationListCommand
{
    /// <summary>
    /// Creates a split settings view model for a given case. A new one is made on each execution,
    /// so no dialog state carries over between runs.
    /// </summary>
    private readonly Func<ICaseContext, ISplitDesignationListViewModel> _splitModelFactory;

    public SplitDesignationListCommand(Func<ICaseContext, ISplitDesignationListViewModel> splitModelFactory,
        ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) :
        base(commandContext)
    {
        TranscriptToolkit = transcriptToolkit;

        _splitModelFactory = splitModelFactory;
        DisplayName = "Split Designation List";
        Category = CommandCategory.Designations;
        Priority = 1;
        IsLongRunning = true;
    }

    protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
    {
        if (param is { Records.Count: 1 })
        {
            // The record is resolved with GetAttachmentOrSelf(false). Anything that is not a
            // DesignationScript makes script null, and a null or zero ChildCount then returns
            // false.
            var script = param?.Records?.OfType<IRecord>().Select(r => r.GetAttachmentOrSelf(false)).FirstOrDefault() as DesignationScript;

            return (script?.ChildCount > 0);
        }

        return false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
    {
        var sources = GetRecords<DesignationScript>(param);

        // Zero or several scripts cancel the command, so the split always works on exactly one
        // source.
        if (sources.Count != 1)
        {
            return CommandResult.Cancelled;
        }

        var settingsVm = _splitModelFactory(caseContext);
        settingsVm.Source = sources[0];

        if (await settingsVm.ShowDialog() != DialogResult.Yes)
        {
            return CommandResult.Cancelled;
        }

        // The method, name format and starting media id are read from the dialog only after it
        // returns Yes.
        var method = settingsVm.SplitMethod;
        var format = settingsVm.NameFormat;
        var id = settingsVm.BeginMediaId;

        // Disposing the repository ends the session. If SplitScript throws, CommitChanges is
        // skipped and the exception propagates out of the method.
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await TranscriptToolkit.SplitScript(sources[0], method, id, format, repo, status);
            await repo.CommitChanges();
            return CommandResult.Completed;
        }
    }

    private ITranscriptToolkit TranscriptToolkit { get; }
}
