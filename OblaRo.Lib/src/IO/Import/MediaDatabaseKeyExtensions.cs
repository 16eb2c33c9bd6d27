using OblaRo.Collections;
using OblaRo.Models;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// Look-ups of the media keys that imported records name by media ID.
  /// </summary>
  public static class MediaDatabaseKeyExtensions
  {
    /// <summary>
    /// The key holding the media ID; an empty key when none does.
    /// </summary>
    public static MediaDatabaseKey Find(this IReadOnlyArray<MediaDatabaseKey> keys, MediaId mediaId)
      => keys.FirstOrDefault(k => k.MediaId == mediaId);

    /// <summary>
    /// The keys of the media IDs: from the keys given (media imported in the same batch) where one
    /// holds the ID, else from the repository's media with that ID. IDs found nowhere give no key.
    /// </summary>
    public static async Task<IReadOnlyArray<MediaDatabaseKey>> FindMediaKeys(this IRepositoryReadContext repo,
      IReadOnlyArray<MediaId> mediaIds, IReadOnlyArray<MediaDatabaseKey> knownKeys)
    {
      var keys = mediaIds.Select(knownKeys.Find).Where(k => !k.IsEmpty).ToList();
      var missing = mediaIds.Where(id => knownKeys.Find(id).IsEmpty).ToReadOnly();
      if (missing.Count > 0)
        keys.AddRange((await repo.FindByMediaId(missing)).Select(r => new MediaDatabaseKey(r)));
      return keys.AsReadOnlyArray();
    }
  }
}
