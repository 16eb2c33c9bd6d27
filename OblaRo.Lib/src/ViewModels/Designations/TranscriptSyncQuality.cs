/*
 * Ranks sync quality, Low 1 through High 3, so numeric comparisons follow rank; Unknown is 0.
 */
namespace OblaRo.ViewModels.Designations;
public enum TranscriptSyncQuality {
  Unknown = 0,
  Low = 1,
  Medium = 2,
  High = 3,
}
