using OblaRo.Collections;
using OblaRo.Models;
using System.Linq;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// The result of importing media.
  /// </summary>
  public class MediaImportResult : IMediaImportResult
  {
    /// <summary>
    /// Gets a value indicating if the result is empty.
    /// </summary>
    public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;

    /// <summary>
    /// Gets the set of media records that were imported.
    /// </summary>
    /// <remarks>
    /// Not all imports will create persistent media records, so this array may be empty
    /// while <see cref="ImportedMediaKeys"/> is not.
    /// </remarks>
    public IReadOnlyArray<IMediaRecord> ImportedMedia { get; set; } = ReadOnlyArray<IMediaRecord>.Empty;

    /// <summary>
    /// Gets the set of media keys that were imported.
    /// </summary>
    public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; set; } = ReadOnlyArray<MediaDatabaseKey>.Empty;

    /// <summary>
    /// Gets an empty result.
    /// </summary>
    public static IMediaImportResult Empty { get; } = new MediaImportResult();
  }

  /// <summary>
  /// Extensions for <see cref="IMediaImportResult"/> types.
  /// </summary>
  public static class MediaImportResultExtensions
  {
    /// <summary>
    /// Returns a result concatenating the media from the two sources.
    /// </summary>
    public static IMediaImportResult Concat(this IMediaImportResult r, IMediaImportResult other)
    {
      // An empty side returns the other instance itself instead of a copy, so callers may get back
      // the same object they passed in.
      if (other.IsEmpty)
        return r;
      if (r.IsEmpty)
        return other;

      // Media and keys are concatenated separately because either array may be empty while the
      // other is not, and no duplicates are removed.
      var result = new MediaImportResult()
      {
        ImportedMedia = ReadOnlyArray.Concat(r.ImportedMedia, other.ImportedMedia),
        ImportedMediaKeys = ReadOnlyArray.Concat(r.ImportedMediaKeys, other.ImportedMediaKeys)
      };

      return result;
    }
  }
}
