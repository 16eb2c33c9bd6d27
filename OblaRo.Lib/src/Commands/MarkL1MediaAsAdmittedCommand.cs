using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="MarkL1MediaAsAdmittedCommand"/>.
/// </summary>
public interface IMarkL1MediaAsAdmittedCommand : IRecordCommand { }


/// <summary>
/// Command to toggle the admitted status for L1 media in a case.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMarkL1MediaAsAdmittedCommand))]
public class MarkL1MediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IMarkL1MediaAsAdmittedCommand
{
  public MarkL1MediaAsAdmittedCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Mark Full Document as Admitted";
    DisplayNameMultiLine = $"Mark Full Document{Str.Nl}as Admitted";

    this.IsLongRunning = true;
  }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
  {
    // Get the full document associated with each selected media,
    // then load its child records and set them to be admitted as well.
    var recordsToAdmit = new List<IAdmittableRecord>();
    var selectedMedia = GetRecords<IMediaRecord>(parameter, true, true);

    foreach (var media in selectedMedia)
    {
      // Each selection is mapped to its full document. Selections with no admittable full document
      // are skipped.
      if (media.FindL1Media() is IAdmittableRecord admittable)
      {
        recordsToAdmit.Add(admittable);
      }
    }

    using (var repo = await caseContext.Repository.OpenRead())
    {
      var l1s = recordsToAdmit.OfType<IL1Media>().ToReadOnly();

      // NOTE: This is only loading one level down: i.e., child objects
      // of the L1 type are loaded; but not the grand-children.

      if (l1s.Count > 0)
      {
        // Children are loaded only for full-document records. Deeper descendants are not included.
        await repo.LoadChildren(l1s, status.CancellationToken);

        var grandchildren = l1s.SelectMany(p => p.Children.ReadOnly).ToReadOnly<IAdmittableRecord>();

        recordsToAdmit.AddRange(grandchildren);
      }
    }

    // Remove duplicates.
    recordsToAdmit.DedupeByEquivalence();

    // Now set all of the admitted dates.
    foreach (var record in recordsToAdmit)
    {
      // The first admitted time is kept. Only records with no date get the current UTC time.
      record.AdmittedOn ??= DateTime.UtcNow;
    }

    using (var repo = await caseContext.Repository.OpenReadWrite())
    {
      await repo.Update(recordsToAdmit.AsReadOnlyArray());
      await repo.CommitChanges();
    }

    // Set after the commit, so the flag is never set when saving fails.
    Globals.HasAdmittedExhibits = true;

    // Return cancelled to reload the current UI.
    return CommandResult.Cancelled;
  }

}
