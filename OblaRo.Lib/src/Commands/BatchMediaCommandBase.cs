using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.Commands;

/// <summary>
/// Defines a command operation which updates <see cref="IL2MediaWithFile"/>s
/// </summary>
public abstract class BatchMediaCommandBase<T>(ICommandContext commandContext) : RecordCommandBase<T>(commandContext)
	where T : class, IRecordCommandParameter
{
	protected override bool CanExecuteOverride(T param, ICaseContext caseContext)
	{
		return GetRecords(param, true, true).Count > 0;
	}

	/// <summary>
	/// Expands the selection into level-two media: children of level-one records, level-two records
	/// themselves, and the parents of annotations.
	/// </summary>
	protected override async Task<CommandResult> ExecuteOverride(T param, ICaseContext caseContext, IExecutionStatus status)
	{
		// note: records include nested children of L2+, and annotations
		var records = GetRecords(param, true, true);

		// get the L1s
		var l1s = records.ToReadOnlyWhereOfType<IL1MediaWithFile>();

		// transform to L2s:
		var l2s = new List<IL2MediaWithFile>();

		var nm = CommandContext.Messenger.Notify("Loading records to update...", 0);
		try
		{
			// Children must be loaded before they are read, or the level-one records may expose no
			// children.
			await caseContext.Repository.Read(r =>
			{
				return r.LoadDescendants(l1s, false, status.CancellationToken);
			});

			foreach (var r in l1s)
			{
				l2s.AddRange(r.Children.OfType<IL2MediaWithFile>());
			}
		}
		finally
		{
			// The loading notice is expired even when loading throws or is cancelled.
			nm.Expire();
		}

		l2s.AddRange(records.OfType<IL2MediaWithFile>());

		// but note that annotations have l2 parents, and could have been altered:
		var anno = records.ToReadOnlyWhereOfType<IAnnotationRecord>();
		if (anno.Any())
		{
			// An annotation's parent may already be in the list; duplicates are removed from the
			// whole list before the update.
			l2s.AddRange(anno.Select(l => l.Parent as IL2MediaWithFile)
				.WhereNotNull()
				.DistinctByEquivalence());
		}

		await Update(l2s.DistinctByEquivalence().ToList().AsReadOnlyArray(), param, caseContext, status);

		return CommandResult.Completed;
	}

	/// <summary>
	/// The command operation
	/// </summary>
	protected abstract Task Update(IReadOnlyArray<IL2MediaWithFile> media, T param, ICaseContext caseContext, IExecutionStatus status);

	/// <summary>
	/// Gets the verb representing what this command does, e.g. "Rotate"
	/// </summary>
	protected abstract string OperationVerb { get; }
}
