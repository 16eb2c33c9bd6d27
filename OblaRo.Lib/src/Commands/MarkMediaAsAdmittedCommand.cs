/*
 * Sets an admission time on the selected records and saves them in one write. Records are filtered
 * first: notebooks with children, scripts, scenes and links are dropped, and only admittable
 * records are kept. Each selected L1 media record has its children loaded through a read context
 * and added. The list is then deduplicated, timestamped and written back through a read-write
 * context. Finally a global flag records that the case has admitted exhibits.
 */
using OblaRo.Services;
using OblaRo.Threading;
using System.Collections;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;

namespace OblaRo.Commands;

public interface IMarkMediaAsAdmittedCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMarkMediaAsAdmittedCommand))]
public class MarkMediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IMarkMediaAsAdmittedCommand
{
    public MarkMediaAsAdmittedCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Mark as Admitted";
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        IReadOnlyArray<ICaseRecord> selectedRecords = GetRecords<ICaseRecord>(parameter, true, true);

        List<IAdmittableRecord> recordsToAdmit = new();

        foreach (ICaseRecord record in selectedRecords)
        {
            // A notebook is skipped when it has children or is also a script or scene record; a
            // childless notebook falls through to the admittable check.
            if (record is Notebook notebook)
            {
                if (notebook.HasChildren || record is IScriptRecord || record is ISceneRecord)
                {
                    continue;
                }
            }
            else if (record is IScriptRecord || record is ISceneRecord || record is Link)
            {
                // Scripts, scenes and links that are not notebooks are never admitted.
                continue;
            }

            if (record is IAdmittableRecord admittableRecord)
            {
                recordsToAdmit.Add(admittableRecord);
            }
        }

        using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead(default))
        {
            // Admitting an L1 media record also admits its children, so they are loaded in the
            // same read context and appended to the list.
            IReadOnlyArray<IL1Media> l1s = recordsToAdmit.OfType<IL1Media>().ToReadOnly();
            if (l1s.Count > 0)
            {
                await repo.LoadChildren(l1s, status.CancellationToken);
                IReadOnlyArray<IAdmittableRecord> children = l1s.SelectMany(p => p.Children.ReadOnly).ToReadOnly<IAdmittableRecord>();
                recordsToAdmit.AddRange(children);
            }
        }

        // Deduplication is needed because a child can already be in the list when it was selected
        // alongside its L1 parent.
        recordsToAdmit.DedupeByEquivalence();

        foreach (IAdmittableRecord item in recordsToAdmit)
        {
            // A record that already has an admission time keeps it. Any other record gets the
            // current UTC time, read separately for each record.
            DateTime admittedOn = item.AdmittedOn ?? (item.AdmittedOn = DateTime.UtcNow).Value;
        }

        using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite(default))
        {
            // All records, new or already admitted, are written in one update and committed
            // together.
            await repo.Update(recordsToAdmit.AsReadOnlyArray());
            await repo.CommitChanges();
        }

        // The flag is set after the commit even when the list was empty.
        Globals.HasAdmittedExhibits = true;

        return CommandResult.Completed;
    }
}
