using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Extensions;

namespace OblaRo.Services;

internal class RepositoryReadWriteContext : RepositoryReadContextBase, IRepositoryReadWriteContext
{
	public RepositoryReadWriteContext(CaseScopedOperation operation, TransactionQueue transactionQueue, Repository owner)
		: base(DatabaseAccess.Unspecified, operation, transactionQueue, owner)
	{
	}
	public async Task<PendingRepositoryNotifications> CommitChanges(
		bool suppressNotifications)
	{
		// Get the transaction
		ITransaction? transaction = Transaction;

		// If the transaction does not have a source, it is either a transaction
		// to a temp table or is not started. Either way, we do nothing
		ITransactionSource? source = transaction?.Source;
		// Without a source there is nothing to commit, and any queued notifications are left
		// unsent.
		if (source is null)
			return PendingRepositoryNotifications.Empty;

		// Hold the case context for the duration of the transaction commit.
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return PendingRepositoryNotifications.Empty;
		using (caseContext)
		{
			// Commit the underlying transaction
			await Run(_ => source.CommitTransaction(transaction!));

			// If the caller has requested that notifications be delayed, then
			// we return any pending notifications to them to process
			if (suppressNotifications)
				return new PendingRepositoryNotifications(RecordNotifier);

			// Otherwise, we process the notifications here on a background thread
			RecordNotifier.Notify().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			return PendingRepositoryNotifications.Empty;
		}
	}

	public Task CommitChanges() => CommitChanges(false);

	public async Task UpdateChildCounts(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
	{
		// Do nothing if there are no ids
		if (ids.Count == 0)
			return;

		// Hold the case context for the duration of the save.
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return;
		using (caseContext)
		{
			// Group by source type
			var groups = ids.Where(i => !i.IsEmpty).GroupBy(i => GetSource(i.RecordType));
			foreach (var group in groups)
			{
				// Update the child counts for this group
				var source = group.Key;
				var keys = ReadOnlyArray.ToReadOnly(group.Select(i => i.PrimaryKey));
				// The database returns the keys whose counts it changed. Only those rows are
				// selected again, so the logged changes and the notifications reflect the stored
				// counts.
				var filter = new PrimaryKeyInFilter(await Run(_ => Database.UpdateChildCounts(Transaction!, source, keys, token), token));

				// Query and append the changes
				var updated = await Select(source, new RecordRange(filter));
				await AppendChanges(source, updated.ToDatabaseIds(), RecordSourceOperation.Update);
				RecordNotifier.AddUpdates(source, updated);
			}
		}
	}

	public async Task<IReadOnlyArray<IRecord>> Insert(IReadOnlyList<IRecord> records)
	{
		// Hold the case context for the duration of the save.
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return ReadOnlyArray<IRecord>.Empty;
		using (caseContext)
		{
			// Group by source type
			var groups = records.GroupBy(GetSource);
			foreach (var group in groups)
			{
				// Insert the records from this group
				var source = group.Key;
				await InsertInternal(source, group.ToReadOnly(), caseContext);
			}
			// The same record instances are returned. Inserts have changed them in place, for
			// example by assigning new ordinals.
			return records.ToReadOnly();
		}
	}

	public async Task<IReadOnlyArray<IRecord>> Update(IReadOnlyList<IRecord> records)
	{
		// Hold the case context for the duration of the update.
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return ReadOnlyArray<IRecord>.Empty;
		using (caseContext)
		{
			// Group by source type
			var groups = records.GroupBy(GetSource);
			foreach (var group in groups)
			{
				// Update the records from this group
				var source = group.Key;
				await UpdateInternal(source, group.ToReadOnly(), caseContext);
			}
			return records.ToReadOnly();
		}
	}

	public async Task<IReadOnlyArray<IRecord>> Save(IReadOnlyList<IRecord> records)
	{
		// Hold the case context for the duration of the save.
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return ReadOnlyArray<IRecord>.Empty;
		using (caseContext)
		{
			// Loop over the records and split them into two groups: newly inserted
			// records that don't have an id yet, and updated records that already
			// have an id assigned.
			List<IRecord>? inserts = null;
			List<IRecord>? updates = null;
			foreach (var record in records)
			{
				// Phantoms are inserted and stored records are updated. All inserts run before any
				// update.
				if (record.IsPhantom)
					(inserts ??= new(records.Count)).Add(record);
				else
					(updates ??= new(records.Count)).Add(record);
			}

			// Process the inserts
			if (inserts is not null)
				await Insert(inserts.AsReadOnlyArray());

			// Process the updates
			if (updates is not null)
				await Update(updates.AsReadOnlyArray());

			// Return the results
			return records.ToReadOnly();
		}
	}

	public async Task Delete(IReadOnlyList<IRecord> records)
	{
		// Do nothing if there are no records
		if (records.Count == 0)
			return;

		// Hold the case context for the duration of the operation
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return;
		using (caseContext)
		{
			// Filter to only keys that are not phantoms and convert to read
			// only array; only the key is used to delete.
			records = records.Where(r => !r.IsPhantom).ToReadOnly();

			// Convert to keys and delegate to the other delete method
			var keys = records.SelectToReadOnly(r => r.DatabaseId);
			await Delete(keys);
		}
	}

	public async Task Delete(IReadOnlyList<DatabaseId> keys)
	{
		// Do nothing if there are no keys
		if (keys.Count == 0)
			return;

		// Hold the case context for the duration of the operation
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			return;
		using (caseContext)
		{
			// Group the keys by type
			var byType = keys.Where(k => !k.IsEmpty).GroupBy(k => k.RecordType).ToReadOnlyDictionary();

			// Get the types that are deleted first, in order: notebooks, scenes,
			// then each media level; all other types follow.
			var notebookTypes = byType.Keys.Where(k => typeof(Notebook).IsAssignableFrom(k)).ToReadOnly();
			var sceneTypes = byType.Keys.Where(k => typeof(ISceneRecord).IsAssignableFrom(k)).ToReadOnly();
			var mediaL1 = byType.Keys.Where(k => typeof(IL1Media).IsAssignableFrom(k)).ToReadOnly();
			// Scene types are removed here so a scene type that is also IL2Media is not deleted a
			// second time in the L2 pass.
			var mediaL2 = byType.Keys.Where(k => typeof(IL2Media).IsAssignableFrom(k)).Except(sceneTypes).ToReadOnly();
			var mediaL3 = byType.Keys.Where(k => typeof(IL3Media).IsAssignableFrom(k)).ToReadOnly();
			var mediaL4 = byType.Keys.Where(k => typeof(IL4Media).IsAssignableFrom(k)).ToReadOnly();
			var mediaTypes = notebookTypes
				.Concat(sceneTypes)
				.Concat(mediaL1)
				.Concat(mediaL2)
				.Concat(mediaL3)
				.Concat(mediaL4);
			// Types already placed in the ordered list are excluded, so each remaining type is
			// processed once, after all of them.
			var remainingTypes = byType.Keys.Except(mediaTypes);

			// Process the types in order
			var orderedTypes = mediaTypes.Concat(remainingTypes);
			foreach (var type in orderedTypes)
			{
				// Get the keys for this type and the source
				var typeKeys = byType[type];
				var source = GetSource(type);
				await DeleteInternal(source, typeKeys, caseContext);
			}
		}
	}

	protected async Task<IReadOnlyArray<IRecord>> InsertInternal(IRecordSource source, IReadOnlyArray<IRecord> records, ICaseContext caseContext)
	{
		// Stop immediately if nothing to do
		if (records.Count == 0)
			return records;

		// Copy case supplemental data
		foreach (var record in records.OfType<ICaseRecord>())
		{
			record.CreatedBy = User.AutoId;
			record.CreatedOn = DateTime.UtcNow;
			// Creation stamps are only valid on records not yet stored. A stored record reaching
			// this point fails the guard.
			Guard.IsTrue(record.IsPhantom, "isPhantom");
		}

		// Call onto the database to do the insert
		await Run(t =>
		{
			// For child types, set the barcode id and display order for any items which
			// were not specified. Only inserted records (phantoms) get new values.
			if (source is IChildSource childSource)
			{
				// Handle media records barcode ids
				var mediaRecords = records
					.Where(r => r is IChildMediaRecord mr && mr.BarcodeId == 0)
					.Cast<IChildMediaRecord>()
					.ToReadOnly();
				EnsureSequential<IChildMediaRecord>(nameof(IChildMediaRecord.BarcodeId), (r, v) => r.BarcodeId = v,
					childSource, mediaRecords);

				// Handle child records display order
				var childRecords = records
					.Where(r => r is IChildRecord cr && cr.DisplayOrder == 0)
					.Cast<IChildRecord>()
					.ToReadOnly();
				EnsureSequential<IChildRecord>(nameof(IChildRecord.DisplayOrder), (r, v) => r.DisplayOrder = v,
					childSource, childRecords);
			}

			// Do the insert
			Database.Insert(Transaction!, source, records, t.CancellationToken);
		});
		await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Insert);
		RecordNotifier.AddInserts(source, records);
		return records;
	}

	protected async Task<IReadOnlyArray<IRecord>> UpdateInternal(IRecordSource source, IReadOnlyArray<IRecord> records, ICaseContext caseContext)
	{
		// Stop immediately if nothing to do
		if (records.Count == 0)
			return records;

		// Copy case supplemental data
		foreach (var record in records.OfType<ICaseRecord>())
		{
			record.ModifiedBy = User.AutoId;
			record.ModifiedOn =  DateTime.UtcNow;
		}

		// Call onto the database to do the update
		await Run(t => Database.Update(Transaction!, source, records, t.CancellationToken));
		await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Update);
		RecordNotifier.AddUpdates(source, records);
		return records;
	}

	protected async Task DeleteInternal(IRecordSource source, IReadOnlyArray<DatabaseId> keys, ICaseContext caseContext)
	{
		// Stop immediately if nothing to do
		if (keys.Count == 0)
			return;

		// Get the primary keys
		var ids = keys.SelectToReadOnly(r => r.PrimaryKey);

		// Call onto the database to do the delete
		await Run(t => Database.Delete(Transaction!, source, ids, t.CancellationToken));
		await AppendChanges(source, keys, RecordSourceOperation.Delete);

		// Notify records processors
		var dependencies = keys.GroupBy(k => k.Parent.RecordKey, k => k.RecordKey).ToReadOnlyDictionary();
		var parents = keys.Select(k => k.Parent).Where(i => !i.IsEmpty).Distinct().ToReadOnly();
		RecordNotifier.AddDeletes(source, dependencies, parents);
	}

	/// <inheritdoc/>
	protected override ExecutionToken CreateToken()
	{
		// Create an operation that checks that the case is active
		if (!CaseContext.TryHold(out ICaseContext? caseContext))
			throw new CaseNotAvailableException();
		using (caseContext)
			return Operation.CreateToken(caseContext);
	}

	private void EnsureSequential<TRecord>(string fieldName, Action<TRecord, int> setter, IChildSource source, IReadOnlyArray<TRecord> records)
		where TRecord : IChildRecord
	{
		// Stop early if nothing to do
		if (records.Count == 0)
			return;

		// Group records by parent key
		var groups = records.GroupBy(r => r.ParentPrimaryKey);
		var parentKeys = groups.Select(g => g.Key).ToArray();

		// Get the maximum order for this set of parents
		var maxByParent = Database.SelectMaxByParentKey(Transaction!, source, fieldName, parentKeys);

		// Set the ordinal for each record
		foreach (var group in groups)
		{
			// New values continue after the highest existing value for the parent, or start at 1
			// when the parent has none. For example, if the max is 4 and three records arrive,
			// they get 5, 6 and 7.
			int ordinal = maxByParent.ContainsKey(group.Key) ? maxByParent[group.Key] + 1 : 1;
			foreach (var record in group)
			{
				setter.Invoke(record, ordinal);
				ordinal++;
			}
		}
	}

	private async Task AppendChanges(IRecordSource source, IReadOnlyArray<DatabaseId> ids, RecordSourceOperation operation)
	{
		// Current, untracked sources do not get change records, and an empty
		// set of ids means there are nothing to log
		if (ids.Count == 0 || !source.TrackChanges)
			return;

		// See if we can get a valid source for the change record
		if (!Enum.TryParse(source.Location, out RecordSourceLocation changeSource))
			return;

		// Get the changes in order by id
		List<RecordSourceChange> changeRecords = [];
		// Sorting by primary key lets runs of consecutive ids collapse into one change row. For
		// example, ids 5, 6, 7 and 9 under one parent produce two rows: 5–7 and 9–9.
		ids = ids.OrderBy(r => r.PrimaryKey).ToReadOnly();

		// Walk the ids and use the current/next ids to know where the
		// range of changes should end. Create a new record at the
		// appropriate breakpoints.
		var change = new RecordSourceChange(DataContext) { BeginId = ids[0].PrimaryKey, ParentId = ids[0].Parent.PrimaryKey };
		for (int i = 0; i < ids.Count; i++)
		{
			// See if we hit the boundary of a parent or a gap in the ordinal
			// position. If so, we need to start a new change record.
			var current = ids[i];
			bool lastItem = i == ids.Count - 1;
			// On the last item, next is DatabaseId.Empty, so nextId and nextParentId are
			// placeholders that are never used to open a range.
			var next = lastItem ? DatabaseId.Empty : ids[i + 1];
			int nextId = next.PrimaryKey;
			int nextParentId = next.Parent.PrimaryKey;
			// This compares against the parent of the open range, not the previous id, so a range
			// never spans two parents even when the ids are consecutive.
			bool parentChanged = lastItem || nextParentId != change.ParentId;
			// A gap such as 7 followed by 9 closes the range at 7. Only nextId == current + 1
			// keeps it open.
			bool ordinalChanged = lastItem || current.PrimaryKey != nextId - 1;

			// If we hit a boundary, update the values for the current record
			// and create a new one based on the next item
			if (lastItem || parentChanged || ordinalChanged)
			{
				// Update with current properties
				change.ChangedBy = User.AutoId;
				change.ChangedOn = DateTime.UtcNow;
				change.EndId = current.PrimaryKey;
				change.Operation = operation;
				change.Source = changeSource;
				changeRecords.Add(change);

				// Create a new record for the next change
				if (!lastItem)
					change = new RecordSourceChange(DataContext) { BeginId = nextId, ParentId = nextParentId };
			}
		}

		// Do the insert on the database
		var changeTuple = changeRecords.AsReadOnlyArray();
		await Run(t => Database.Insert(Transaction!, Sources.Changes, changeTuple, t.CancellationToken));
	}

	protected new CaseScopedOperation Operation => (CaseScopedOperation)base.Operation;
}
