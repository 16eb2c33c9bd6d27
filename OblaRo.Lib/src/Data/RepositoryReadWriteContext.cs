/*
 * Implements the write side of a repository context: it inserts, updates, saves and deletes
 * records, grouping them by record source, and then commits. Each public entry first holds the
 * case context through TryHold. If the case cannot be held, it returns an empty result or nothing,
 * while CreateToken throws instead. Each database step runs through Run on the shared Transaction.
 * AppendChanges then stores compact primary-key ranges in the changes source, and RecordNotifier
 * accumulates inserts, updates and deletes. CommitChanges logs activity from those accumulated
 * entries, commits the transaction, and then either raises the notifications itself or hands them
 * to the caller.
 */
using IFindMedia = OblaRo.Data.IMediaFinder;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data;

internal class RepositoryReadWriteContext(CaseScopedOperation operation, TransactionQueue transactionQueue,
	Repository owner) : RepositoryReadContextBase(DatabaseAccess.Unspecified, operation, transactionQueue,
		owner), IRepositoryReadWriteContext, IFindMedia
{
	/// <summary>
	/// Narrows the base Operation back to the CaseScopedOperation passed to the constructor, so the
	/// cast always matches.
	/// </summary>
	protected CaseScopedOperation Operation => (CaseScopedOperation)base.Operation;

	/// <summary>
	/// Returns Empty when there is no transaction, when the transaction has no Source, or when the
	/// case cannot be held. Activity logging runs in the same Run step just before the commit, so
	/// it sees the notifier contents and the still-open transaction.
	/// </summary>
	public async Task<PendingRepositoryNotifications> CommitChanges(bool suppressNotifications)
	{
		var txn = Transaction;
		if (txn?.Source is not { } source)
			return PendingRepositoryNotifications.Empty;

		if (!CaseContext.TryHold(out var ctx))
			return PendingRepositoryNotifications.Empty;

		using (ctx)
		{
			await Run(_ =>
			{
				LogActivity(txn, ctx);
				source.CommitTransaction(txn);
			}, CancellationToken.None);

			// With suppression, the caller gets a wrapper over RecordNotifier so it can raise the
			// notifications later; otherwise Notify starts without being awaited and its faults
			// are only logged.
			if (suppressNotifications)
				return new PendingRepositoryNotifications(RecordNotifier);

			RecordNotifier.Notify().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			return PendingRepositoryNotifications.Empty;
		}
	}

	public Task CommitChanges() => CommitChanges(false);

	/// <summary>
	/// For each source, the keys returned by Database.UpdateChildCounts are selected again so that
	/// change tracking and update notifications carry the fresh records.
	/// </summary>
	public async Task UpdateChildCounts(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
	{
		if (ids.Count == 0)
			return;

		if (!CaseContext.TryHold(out var ctx))
			return;

		using (ctx)
		{
			var grouped = ids
				.Where(i => !i.IsEmpty)
				.GroupBy(i => GetSource(i.RecordType));

			foreach (var group in grouped)
			{
				var source = group.Key;
				var keys = group.Select(i => i.PrimaryKey).ToReadOnly();
				var filter = new PrimaryKeyInFilter(await Run(_ => Database.UpdateChildCounts(Transaction, source, keys, token),
					token));
				var updated = await Select(source, new RecordRange(filter));
				await AppendChanges(source, updated.ToDatabaseIds(), RecordSourceOperation.Update);
				RecordNotifier.AddUpdates(source, updated);
			}
		}
	}

	/// <summary>
	/// Returns the same records it was given, now carrying audit stamps and any assigned barcode or
	/// display order. When the case is unavailable, the empty result looks the same as an empty
	/// input.
	/// </summary>
	public async Task<IReadOnlyArray<IRecord>> Insert(IReadOnlyList<IRecord> records)
	{
		if (!CaseContext.TryHold(out var ctx))
			return ReadOnlyArray<IRecord>.Empty;

		using (ctx)
		{
			foreach (var grouping in records.GroupBy(GetSource))
				await InsertInternal(grouping.Key, grouping.ToReadOnly());
			return records.ToReadOnly();
		}
	}

	public async Task<IReadOnlyArray<IRecord>> Update(IReadOnlyList<IRecord> records)
	{
		if (!CaseContext.TryHold(out var ctx))
			return ReadOnlyArray<IRecord>.Empty;

		using (ctx)
		{
			foreach (var grouping in records.GroupBy(GetSource))
				await UpdateInternal(grouping.Key, grouping.ToReadOnly());
			return records.ToReadOnly();
		}
	}

	/// <summary>
	/// Phantom records are inserted and all others are updated, with inserts running first. Both
	/// lists are created only when needed and are sized to the whole input.
	/// </summary>
	public async Task<IReadOnlyArray<IRecord>> Save(IReadOnlyList<IRecord> records)
	{
		if (!CaseContext.TryHold(out var ctx))
			return ReadOnlyArray<IRecord>.Empty;

		using (ctx)
		{
			List<IRecord>? inserts = null;
			List<IRecord>? updates = null;
			foreach (var record in records)
				if (record.IsPhantom)
					(inserts ??= new List<IRecord>(records.Count)).Add(record);
				else
					(updates ??= new List<IRecord>(records.Count)).Add(record);

			if (inserts != null)
				await Insert(inserts.AsReadOnlyArray());

			if (updates != null)
				await Update(updates.AsReadOnlyArray());

			return records.ToReadOnly();
		}
	}

	public async Task Delete(IReadOnlyList<IRecord> records)
	{
		if (records.Count == 0)
			return;

		if (!CaseContext.TryHold(out var ctx))
			return;

		using (ctx)
		{
			// Phantom records have no stored row, so only persisted records produce keys to
			// delete.
			records = records.Where(r => !r.IsPhantom).ToReadOnly();
			var keys = records.SelectToReadOnly(r => r.DatabaseId);
			await Delete(keys);
		}
	}

	/// <summary>
	/// Deletes keys one type at a time in a fixed order: notebooks, scenes, L1 through L4 media,
	/// then all remaining types. Empty ids are ignored.
	/// </summary>
	public async Task Delete(IReadOnlyList<DatabaseId> keys)
	{
		if (keys.Count == 0)
			return;

		if (!CaseContext.TryHold(out var ctx))
			return;

		using (ctx)
		{
			var byType =
				keys.Where(k => !k.IsEmpty)
					.GroupBy(k => k.RecordType)
					.ToReadOnlyDictionary();

			var notebooks = byType.Keys.Where(k => typeof(Notebook).IsAssignableFrom(k)).ToReadOnly();
			var scenes = byType.Keys.Where(k => typeof(ISceneRecord).IsAssignableFrom(k)).ToReadOnly();
			var l1 = byType.Keys.Where(k => typeof(IL1Media).IsAssignableFrom(k)).ToReadOnly();
			// Scene types are removed here, so a type that is both a scene and L2 media is visited
			// once, in the scene position.
			var l2 = byType.Keys.Where(k => typeof(IL2Media).IsAssignableFrom(k)).Except(scenes).ToReadOnly();
			var l3 = byType.Keys.Where(k => typeof(IL3Media).IsAssignableFrom(k)).ToReadOnly();
			var l4 = byType.Keys.Where(k => typeof(IL4Media).IsAssignableFrom(k)).ToReadOnly();
			var sorted = notebooks
				.Concat(scenes)
				.Concat(l1)
				.Concat(l2)
				.Concat(l3)
				.Concat(l4);
			var rest = byType.Keys.Except(sorted).ToReadOnly();

			foreach (var type in sorted.Concat(rest))
			{
				var tKeys = byType[type];
				var source = GetSource(type);
				await DeleteInternal(source, tKeys);
			}
		}
	}

	/// <summary>
	/// Before any write, each case record gets creator stamps and must still be phantom, or Guard
	/// fails.
	/// </summary>
	protected async Task<IReadOnlyArray<IRecord>> InsertInternal(IRecordSource source,
		IReadOnlyArray<IRecord> records)
	{
		if (records.Count == 0)
			return records;

		foreach (var record in records.OfType<ICaseRecord>())
		{
			record.CreatedBy = User.AutoId;
			record.CreatedOn = DateTime.UtcNow;
			Guard.IsTrue(record.IsPhantom, "isPhantom");
		}

		await Run(t =>
			{
				// Only records whose BarcodeId or DisplayOrder is still 0 get numbers, continuing
				// from the stored maximum under each parent inside the same Run step.
				if (source is IChildSource childSource)
				{
					var l3s =
						records.Where(r => r is IChildMediaRecord { BarcodeId: 0 }).ToReadOnly<IChildMediaRecord>();
					EnsureSequential(nameof(IChildMediaRecord.BarcodeId), (r, v) => r.BarcodeId = v, childSource, l3s);

					var children = records.Where(r => r is IChildRecord { DisplayOrder: 0 })
						.ToReadOnly<IChildRecord>();
					EnsureSequential(nameof(IChildRecord.DisplayOrder), (r, v) => r.DisplayOrder = v, childSource,
						children);
				}

				Database.Insert(Transaction, source, records, t.CancellationToken);
			},
			CancellationToken.None);

		await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Insert);
		RecordNotifier.AddInserts(source, records);
		return records;
	}

	/// <summary>
	/// Stamps modifier fields on case records, writes them, then records change ranges and update
	/// notifications.
	/// </summary>
	protected async Task<IReadOnlyArray<IRecord>> UpdateInternal(IRecordSource source,
		IReadOnlyArray<IRecord> records)
	{
		if (records.Count == 0)
			return records;

		foreach (var record in records.OfType<ICaseRecord>())
		{
			record.ModifiedBy = User.AutoId;
			record.ModifiedOn = DateTime.UtcNow;
		}

		await Run(t => Database.Update(Transaction, source, records, t.CancellationToken),
			CancellationToken.None);
		await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Update);
		RecordNotifier.AddUpdates(source, records);
		return records;
	}

	protected async Task DeleteInternal(IRecordSource source, IReadOnlyArray<DatabaseId> keys)
	{
		if (keys.Count == 0)
			return;

		var ids = keys.SelectToReadOnly(r => r.PrimaryKey);
		await Run(t => Database.Delete(Transaction, source, ids, t.CancellationToken), CancellationToken.None);
		await AppendChanges(source, keys, RecordSourceOperation.Delete);

		// Notifications group the deleted keys by their parent's key; the separate parent list
		// drops empty parents and duplicates.
		var keysByParentKey = keys
			.GroupBy(k => k.Parent.RecordKey, k => k.RecordKey)
			.ToReadOnlyDictionary();

		var parentIds = keys.Select(k => k.Parent).Where(i => !i.IsEmpty).Distinct().ToReadOnly();

		RecordNotifier.AddDeletes(source, keysByParentKey, parentIds);
	}

	/// <summary>
	/// Unlike the public methods, an unavailable case here throws CaseNotAvailableException instead
	/// of being skipped.
	/// </summary>
	protected override ExecutionToken CreateToken()
	{
		if (!CaseContext.TryHold(out var ctx))
			throw new CaseNotAvailableException();

		using (ctx)
			return Operation.CreateToken(ctx);
	}

	/// <summary>
	/// Numbers records per parent from the highest stored value plus one. For example, a stored
	/// maximum of 4 with two new records gives 5 and 6, and a parent with no stored row starts at
	/// 1.
	/// </summary>
	private void EnsureSequential<TRecord>(string fieldName, Action<TRecord, int> setter, IChildSource source,
		IReadOnlyArray<TRecord> records) where TRecord : IChildRecord
	{
		if (records.Count == 0)
			return;

		var byParent = records.GroupBy(r => r.ParentPrimaryKey);
		var parentKeys = byParent.Select(g => g.Key).ToArray();
		var lastDict = Database.SelectMaxByParentKey(Transaction, source, fieldName, parentKeys);

		foreach (var grouping in byParent)
		{
			var next = 1;
			if (lastDict.TryGetValue(grouping.Key, out var lastMax))
				next = lastMax + 1;

			foreach (var record in grouping)
			{
				setter(record, next);
				++next;
			}
		}
	}

	/// <summary>
	/// Nothing is written when the source does not track changes or its Location does not parse as
	/// a RecordSourceLocation.
	/// </summary>
	private async Task AppendChanges(IRecordSource source, IReadOnlyArray<DatabaseId> ids, RecordSourceOperation operation)
	{
		if (ids.Count == 0 || !source.TrackChanges)
			return;

		if (!Enum.TryParse<RecordSourceLocation>(source.Location, out var location))
			return;

		var changes = new List<RecordSourceChange>();
		// Ids are sorted by primary key alone, so ids from different parents that interleave split
		// into more ranges.
		ids = ids.OrderBy(r => r.PrimaryKey).ToReadOnly();
		var change = new RecordSourceChange(DataContext) { BeginId = ids[0].PrimaryKey, ParentId = ids[0].Parent.PrimaryKey };
		// Merges consecutive keys under one parent into a single change. For example, keys 3, 4, 5
		// and 7 under the same parent give ranges 3–5 and 7–7. At key 5, the next key 7 is not 6,
		// so that range closes and a new one begins at 7; the last key always closes its range.
		for (var i = 0; i < ids.Count; i++)
		{
			var id = ids[i];
			var isLast = i == ids.Count - 1;
			var nextId = isLast ? DatabaseId.Empty : ids[i + 1];
			var nextIdRaw = nextId.PrimaryKey;
			var nextParentId = nextId.Parent.PrimaryKey;
			// ParentId is compared to the open range's parent rather than to the previous id's
			// parent, which gives the same result because each range shares one parent.
			var parentChanged = isLast || nextParentId != change.ParentId;
			var idGap = isLast || (id.PrimaryKey != nextIdRaw - 1);
			if (isLast || parentChanged || idGap)
			{
				change.ChangedBy = User.AutoId;
				change.ChangedOn = DateTime.UtcNow;
				change.EndId = id.PrimaryKey;
				change.Operation = operation;
				change.Source = location;
				changes.Add(change);

				if (!isLast)
					change = new RecordSourceChange(DataContext) { BeginId = nextIdRaw, ParentId = nextParentId };
			}
		}

		var changeRecords = changes.AsReadOnlyArray();
		await Run(t => Database.Insert(Transaction, Sources.Changes, changeRecords, t.CancellationToken),
			CancellationToken.None);
	}

	/// <summary>
	/// Only inserts and updates are logged, and each only when the case settings enable its aspect;
	/// deletes are not logged here.
	/// </summary>
	private void LogActivity(ITransaction? txn, ICaseContext caseContext)
	{
		var aspects = caseContext.CaseProperties.Settings.ActivityLogAspects;
		var logInserts = aspects.Contains(LogAspect.Record_Create);
		var logUpdates = aspects.Contains(LogAspect.Record_Update);

		if (logInserts && RecordNotifier.TryGetInserts(out var inserts))
			caseContext.ActivityLogger.LogRecordChange(inserts, RecordSourceOperation.Insert, Database, txn);

		if (logUpdates && RecordNotifier.TryGetUpdates(out var updates))
			caseContext.ActivityLogger.LogRecordChange(updates, RecordSourceOperation.Update, Database, txn);
	}
}
