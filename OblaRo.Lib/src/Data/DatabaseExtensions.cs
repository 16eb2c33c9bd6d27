/*
 * Static helpers over the database layer: creating commands bound to a transaction, selecting
 * records typed to the source's record type, and summing per-table record counts from
 * DatabaseHealthInfo snapshots, either overall, per location, or as differences between two
 * snapshots.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Provides a set of <see langword="static" /> methods for <see cref="IDatabase" />
/// </summary>
public static class DatabaseExtensions
{
  #region Methods

  /// <summary>
  /// Creates a command on the transaction's connection that runs within the transaction.
  /// </summary>
  public static IDbCommand CreateCommand(this IDbTransaction transaction)
  {
    var command = transaction.Connection.CreateCommand();
    command.Transaction = transaction;
    return command;
  }

  public static IReadOnlyArray<TRecord> SelectRecords<TRecord>(this IDatabase db, ITransaction txn, IRecordSource<TRecord> source, IRecordRange range, IExecutionStatus status) where TRecord : class, IRecord => db.Select(txn, source, range, status).ToReadOnly<TRecord>();

  public static IReadOnlyArray<TRecord> SelectRecords<TRecord>(this IDatabase db, ITransaction txn, IRecordSource<TRecord> source, IRecordRange? range = null, CancellationToken token = default) where TRecord : class, IRecord => db.Select(txn, source, range, token).ToReadOnly<TRecord>();

  /// <summary>
  /// Returns false when the table list is missing or any table's count is null, while an empty
  /// table list succeeds with 0; e.g. counts 3, 5 and null give false, and 3 and 5 give 8.
  /// </summary>
  public static bool TryGetTotalRecordCount(this DatabaseHealthInfo? i, out int count)
  {
    count = 0;
    if (i?.Tables == null)
      return false;
    if (i.Tables.Count == 0)
      return true;
    var a = i.Tables.SelectToArray(t => t.RecordCount);
    if (a.Any(c => !c.HasValue))
      return false;
    count = a.Select(c => c!.Value).Sum();
    return true;
  }

  /// <summary>
  /// Adds one entry per location in RecordSourceLocations.All, holding final minus initial, or null
  /// where either snapshot lacks a count; e.g. 12 now and 10 before gives 2.
  /// </summary>
  public static IDictionary<RecordSourceLocation, int?> GetRecordCountDeltas(this DatabaseHealthInfo final, DatabaseHealthInfo initial)
  {
    var d = new Dictionary<RecordSourceLocation, int?>();
    foreach (var l in RecordSourceLocations.All)
    {
      if (final.TryGetRecordCount(l, out int a) && initial.TryGetRecordCount(l, out int b))
        d.Add(l, a - b);
      else
        d.Add(l, null);
    }
    return d;
  }

  /// <summary>
  /// Unlike the total, an empty table list or a location with no matching tables returns false;
  /// several tables at the same location are summed.
  /// </summary>
  public static bool TryGetRecordCount(this DatabaseHealthInfo? i, RecordSourceLocation s, out int count)
  {
    count = 0;
    if (i?.Tables == null || i.Tables.Count == 0)
      return false;
    var a = i.Tables.Where(t => t.Source == s).SelectToArray(t => t.RecordCount);
    if (a.Length == 0 || a.Any(c => !c.HasValue))
      return false;
    count = a.Select(c => c!.Value).Sum();
    return true;
  }

  #endregion Methods
}
