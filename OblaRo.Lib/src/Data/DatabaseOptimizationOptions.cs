/*
 * Settings for database optimization passes, with two presets. Full uses the full analysis limit
 * and vacuums, while Quick uses the quick limit and skips the vacuum; both rebuild child counts
 * and purge invalid and orphaned records.
 */
namespace OblaRo.Data;

public class DatabaseOptimizationOptions
{
  public DatabaseAnalysisLimit AnalysisLimit { get; set; }

  public bool Silent { get; set; }

  public bool RebuildChildCounts { get; set; }

  public bool PurgeOrphanedRecords { get; set; }

  public bool PurgeInvalidRecords { get; set; }

  public bool Vacuum { get; set; }

  public static DatabaseOptimizationOptions Full(bool silent = false) => new DatabaseOptimizationOptions
  {
    AnalysisLimit = DatabaseAnalysisLimit.Full,
    Silent = silent,
    RebuildChildCounts = true,
    PurgeInvalidRecords = true,
    PurgeOrphanedRecords = true,
    Vacuum = true,
  };

  public static DatabaseOptimizationOptions Quick(bool silent = false) => new DatabaseOptimizationOptions
  {
    AnalysisLimit = DatabaseAnalysisLimit.Quick,
    Silent = silent,
    RebuildChildCounts = true,
    PurgeInvalidRecords = true,
    PurgeOrphanedRecords = true,
    Vacuum = false,
  };
}
