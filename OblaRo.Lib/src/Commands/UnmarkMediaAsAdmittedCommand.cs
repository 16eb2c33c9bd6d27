/*
 * Clears the admitted date on the selected admittable records and on the loaded children of any L1
 * media among them. All of them are then saved in one read-write repository session. A read-only
 * session comes first, only to load those children, so the updated set is complete before anything
 * is written.
 */
namespace OblaRo.Commands;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

public interface IUnmarkMediaAsAdmittedCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IUnmarkMediaAsAdmittedCommand))]
public class UnmarkMediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IUnmarkMediaAsAdmittedCommand
{
  public UnmarkMediaAsAdmittedCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    this.DisplayName = "Unmark as Admitted";
    this.IsLongRunning = true;
  }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = this.GetRecords<ICaseRecord>(parameter, true, true);
    var recordsToUnadmit = new List<IAdmittableRecord>();
    foreach (var record in records)
    {
      // Notebooks with children, scripts, scenes and links are left alone; a childless notebook
      // passes if it is admittable.
      if (record is Notebook { HasChildren: true }) continue;
      if (record is (IScriptRecord or ISceneRecord or Link)) continue;

      if (record is not IAdmittableRecord admittableRecord)
        continue;

      recordsToUnadmit.Add(admittableRecord);
    }

    using (var repo = await caseContext.Repository.OpenRead(default))
    {
      var l1s = recordsToUnadmit.OfType<IL1Media>().ToReadOnly<IL1Media>();
      if (l1s.Count > 0)
      {
        // Children must be loaded before Children.ReadOnly is read, or the L1 media's children
        // would not be added.
        await repo.LoadChildren(l1s, status.CancellationToken);

        var children = l1s
          .SelectMany(p => p.Children.ReadOnly)
          .ToReadOnly<IAdmittableRecord>();

        recordsToUnadmit.AddRange(children);
      }
    }

    // A child can also be selected directly beside its L1 media, so equivalent entries are removed
    // before the update.
    recordsToUnadmit.DedupeByEquivalence();

    foreach (var record in recordsToUnadmit)
    {
      // This changes only the in-memory records until Update and CommitChanges below persist it.
      record.AdmittedOn = null;
    }

    using (var repo = await caseContext.Repository.OpenReadWrite(default))
    {
      await repo.Update(recordsToUnadmit.AsReadOnlyArray());
      await repo.CommitChanges();
    }

    return CommandResult.Completed;
  }
}
