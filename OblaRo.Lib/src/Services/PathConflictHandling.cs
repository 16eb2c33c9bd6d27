/*
 * Picks how to handle a path that already exists: overwrite or increment; zero means Unknown.
 */
namespace OblaRo.Services;
public enum PathConflictHandling {
  Unknown = 0,
  OverwriteExisting = 1,
  IncrementPath = 2,
}
