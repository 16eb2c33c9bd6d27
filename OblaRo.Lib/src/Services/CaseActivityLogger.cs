/*
 * Writes case activity records that describe changes to the enabled log aspects, command
 * executions and record inserts, updates and deletes. Each public entry first tries to hold the
 * current case context and returns silently if no case is open; disposing the context releases the
 * hold. Command and record entries also return early unless their aspect is enabled in the case
 * settings. Detail objects are turned into CaseActivity records by GetActivities, which stamps
 * user and time. They are then saved and committed through a read-write repository, or inserted
 * into a transaction the caller supplies.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Services
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICaseActivityLogger))]
	public class CaseActivityLogger : CaseScopedService, ICaseActivityLogger
	{
		public CaseActivityLogger(ICaseContextSource caseContext, IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
			: base(caseContext, oblaRoContext)
		{
			DataContext = dataContext;
		}

		#region ICaseActivityLogger

		/// <summary>
		/// Unlike the other entries, this one has no enabled-aspect check, so a change to the
		/// aspect set is logged whenever a case is open. Added and removed come from set
		/// differences: old [A,B] and new [B,C] give added [C], removed [A] and current [B,C].
		/// </summary>
		public async Task LogCaseActivityLogAspectsChange(IReadOnlyList<LogAspect> oldAspects, IReadOnlyList<LogAspect> newAspects)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return; // there's no open case
			using (caseContext)
			{
				var added = newAspects.Except(oldAspects).ToArray();
				var removed = oldAspects.Except(newAspects).ToArray();
				var current = newAspects.ToArray();

				var details = new LoggingActivityDetails
				{
					Activities = current,
					Added = added,
					Removed = removed
				};

				using (var repo = await caseContext.Repository.OpenReadWrite())
				{
					var activities = GetActivities([details], caseContext.User.AutoId);

					await repo.Save(activities.AsReadOnlyArray());
					// Saving alone is not enough here; the changes are committed before the
					// repository is disposed.
					await repo.CommitChanges();
				}
			}
		}

		/// <summary>
		/// The activity is stamped with the caller's executeBeginTimeUtc, not the moment of
		/// logging, so it records when the command started.
		/// </summary>
		public async Task LogCommandExecution(ICommandBase command, DateTime executeBeginTimeUtc)
		{
			var aspect = LogAspect.Command_Execution;

			if (!CaseContext.TryHold(out var caseContext))
				return; // there's no open case
			using (caseContext)
			{
				if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
					return; // skip command logging

				var details = new CommandActivityDetails
				{
					Command = command.DisplayName,
					Hotkey = command.HasHotkey ? command.Hotkey.ToString() : null
				};

				using (var repo = await caseContext.Repository.OpenReadWrite())
				{
					var activities = GetActivities([details], caseContext.User.AutoId, executeBeginTimeUtc);

					await repo.Save(activities.AsReadOnlyArray());
					await repo.CommitChanges();
				}
			}
		}

		public async Task LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation)
		{
			// An empty batch returns before the case context is held, so nothing is written and no
			// repository is opened.
			if (records.Count == 0)
				return;

			// Operations other than Insert, Update and Delete map to Other, so they are logged
			// only when Other is enabled.
			var aspect = GetRecordChangeLogAspect(operation);

			if (!CaseContext.TryHold(out var caseContext))
				return; // there's no open case
			using (caseContext)
			{
				if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
					return; // skip record change logging

				var details = GetRecordChangeDetails(records, operation);

				using (var repo = await caseContext.Repository.OpenReadWrite())
				{
					var activities = GetActivities(details, caseContext.User.AutoId);

					await repo.Save(activities.AsReadOnlyArray());
					await repo.CommitChanges();
				}
			}
		}

		/// <summary>
		/// Nothing here opens a repository or commits; the rows go into the caller's transaction
		/// txn through database, so they follow whatever the caller does with that transaction.
		/// </summary>
		public void LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation, ICaseDatabase database, ITransaction txn)
		{
			if (records.Count == 0)
				return;

			var aspect = GetRecordChangeLogAspect(operation);

			if (!CaseContext.TryHold(out var caseContext))
				return; // there's no open case
			using (caseContext)
			{
				if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
					return; // skip record change logging

				int userId = caseContext.User.AutoId;
				var details = GetRecordChangeDetails(records, operation);
				var activities = GetActivities(details, userId);

				database.Insert(txn, DataContext.RecordSources.Activity, activities.AsReadOnlyArray());
			}
		}

		private static LogAspect GetRecordChangeLogAspect(RecordSourceOperation operation)
		{
			return operation switch
			{
				RecordSourceOperation.Insert => LogAspect.Record_Create,
				RecordSourceOperation.Update => LogAspect.Record_Update,
				RecordSourceOperation.Delete => LogAspect.Record_Delete,
				_ => LogAspect.Other
			};
		}
		#endregion

		#region Helpers

		/// <summary>
		/// Creates one CaseActivity per detail, in input order. A null timeUtc falls back to
		/// DateTime.UtcNow, which is read separately for each item.
		/// </summary>
		private List<CaseActivity> GetActivities(IReadOnlyList<IActivityDetails> details, int userId, DateTime? timeUtc = default)
		{
			var result = new List<CaseActivity>();

			foreach (var detail in details)
			{
				var activity = DataContext.CreateRecord<CaseActivity>();
				activity.ActivityBy = userId;
				activity.ActivityOn = timeUtc ?? DateTime.UtcNow;
				activity.ActivityCode = detail.GetActivityCode();
				activity.Details = detail;

				result.Add(activity);
			}

			return result;
		}

		/// <summary>
		/// Records are grouped by their runtime type, not their declared one, so a mixed batch gets
		/// a separate summary per concrete type. An empty detail list for one type adds nothing.
		/// </summary>
		private static List<IActivityDetails> GetRecordChangeDetails(IReadOnlyList<IRecord> records, RecordSourceOperation operation)
		{
			var typesAndRecords = records
				.GroupBy(r => r.GetType())
				.ToDictionary();

			var details = new List<IActivityDetails>();

			foreach (var typeAndRecords in typesAndRecords)
			{
				var tryDetails = GetRecordChangeDetails(typeAndRecords.Value, typeAndRecords.Key, operation);

				details.AddRange(tryDetails);
			}

			return details;
		}

		/// <summary>
		/// The type checks run in order and the first match wins. A type that matches none of them
		/// yields an empty list, so it produces no activity rows.
		/// </summary>
		private static List<IActivityDetails> GetRecordChangeDetails(IReadOnlyList<IRecord> records, Type type, RecordSourceOperation operation)
		{
			if (records.Count == 0)
				return new List<IActivityDetails>();

			if (typeof(IL1Media).IsAssignableFrom(type))
			{
				// The media type label comes from the first record only; all records in a group
				// share one runtime type.
				var resultType = ((IMediaRecord)records[0]).MediaType;
				var resultNames = records
					.OfType<IL1Media>()
					.Select(r => $"\"{r.Barcode}\"")
					.WhereNotNullOrWhiteSpace()
					.Join();

				return new()
				{
					new RecordActivityDetails
					{
						Description = resultNames,
						Type = resultType.GetLabel(),
						Operation = operation
					}
				};
			}

			if (typeof(IL2Media).IsAssignableFrom(type) || typeof(Treatment).IsAssignableFrom(type) || typeof(Clip).IsAssignableFrom(type))
			{
				var resultType = ((IMediaRecord)records[0]).MediaType;
				var resultNames = new List<string>();

				// Special case for update of depo Q&A _segments_ - these can happen when saving a depo record that had an empty
				// segment (in which case a UI placeholder will initiate the creation of a new segment) and there appears to be
				// a potential race with the case controller job queue which can double-save if a separate queued save action triggers
				// the creation of a new (second) placeholder with an empty segment record, creating two (one with content, one empty
				// and presumably then immediately deleted on the second run).  In order to avoid logging an update in this case,
				// we ignore tests for empty segment changes.
				if (resultType == MediaType.DepositionSegment && operation == RecordSourceOperation.Update)
					return new();

				// Another special case - depo Q&A regions can now be bulk operations with segments, including for new regions, and
				// thus we apply consolidation and grouping logic here (since records of type CaseDepositionRegion are not grouped).

				foreach (var parentRecords in records.OfType<IChildMediaRecord>().GroupBy(r => r.Parent?.Barcode))
				{
					var parentLabel = parentRecords.Key;

					// BarcodeIds are sorted before ranging. A range with Begin 3 and End 5 under
					// parent P prints as "P.3"-"P.5", and a one-item range at 8 prints as "P.8".
					if (parentRecords
						.Select(i => i.BarcodeId)
						.OrderBy(i => i).ToList()
						.TryGetRanges(out var ranges))
					{
						foreach (var range in ranges)
						{
							if (range.Length == 1)
								resultNames.Add($"\"{parentLabel}.{range.Begin}\"");
							else
								resultNames.Add($"\"{parentLabel}.{range.Begin}\"-\"{parentLabel}.{range.End}\"");
						}
					}
					else
					{
						// skip detailed results
						foreach (var childRecord in parentRecords)
							resultNames.Add($"\"{parentLabel}.{childRecord.BarcodeId}\"");
					}
				}

				return new()
				{
					new RecordActivityDetails
					{
						// All parent groups are merged into a single description, so one batch
						// yields one detail for this branch.
						Description = resultNames.Join(),
						Type = resultType.GetLabel(),
						Operation = operation
					}
				};
			}

			if (typeof(Highlighter).IsAssignableFrom(type))
			{
				var resultNames = records
					.OfType<Highlighter>()
					.Select(r => $"\"{r.DisplayName}\"")
					.WhereNotNullOrWhiteSpace()
					.Join();

				return new()
				{
					new RecordActivityDetails
					{
						Description = resultNames,
						Type = "Designation highlighter",
						Operation = operation
					}
				};
			}

			if (typeof(Notebook).IsAssignableFrom(type))
			{
				// Notebook records split into up to three details, by their container, native and
				// media flags. A record with several flags is named in each matching detail, and
				// empty categories are dropped by the whitespace checks below.
				var resultNotebooksNames = records
					.Where(r => r is Notebook { IsContainer: true })
					.Select(r => $"\"{((Notebook)r).Name}\"")
					.Join();
				var resultNativeNames = records
					.Where(r => r is Notebook { IsNative: true })
					.Select(r => $"\"{((Notebook)r).Name}\"")
					.Join();
				var resultMediaNames = records
					.Where(r => r is Notebook { IsMedia: true })
					.Select(r => $"\"{((Notebook)r).Attachment?.Barcode}\"")
					.Join();

				var details = new List<IActivityDetails>();

				if (!String.IsNullOrWhiteSpace(resultNotebooksNames))
				{
					details.Add(new RecordActivityDetails
					{
						Description = resultNotebooksNames,
						Type = "Notebook",
						Operation = operation
					});
				}

				if (!String.IsNullOrWhiteSpace(resultNativeNames))
				{
					details.Add(new RecordActivityDetails
					{
						Description = resultNativeNames,
						Type = "Native file",
						Operation = operation
					});
				}

				if (!String.IsNullOrWhiteSpace(resultMediaNames))
				{
					details.Add(new RecordActivityDetails
					{
						Description = resultMediaNames,
						Type = "Notebook media",
						Operation = operation
					});
				}

				return details;
			}

			if (typeof(Link).IsAssignableFrom(type))
			{
				var resultNames = records
					.OfType<Link>()
					.Select(r => r.Attachment?.Barcode)
					.WhereNotNullOrWhiteSpace()
					.Join();

				return new()
				{
					new RecordActivityDetails
					{
						// Here the whole joined list is wrapped in one pair of quotes rather than
						// each name. If no barcodes remain, for example when a link's attachment
						// is cleared, the description reads "(clear)".
						Description = String.IsNullOrWhiteSpace(resultNames) ? "(clear)" : $"\"{resultNames}\"",
						Type = "Link",
						Operation = operation
					}
				};
			}

			return new();
		}
		#endregion

		#region Properties

		/// <summary>
		/// Used both to create new CaseActivity records and to name the Activity record source for
		/// transactional inserts.
		/// </summary>
		private IDataContext DataContext { get; }
		#endregion
	}
}
