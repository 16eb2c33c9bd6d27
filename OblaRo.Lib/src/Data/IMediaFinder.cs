using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Finds media records of every level by text, media id, Bates number or name; matches are also
/// collected in the options when given.
/// </summary>
public interface IMediaFinder
{
	Task<IReadOnlyArray<IMediaRecord>> Find(string query, IFindMediaOptions? options = null, CancellationToken token = default);

	Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions? options = null, CancellationToken token = default);

	Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null, CancellationToken token = default);

	Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string? batesNumber, IFindMediaOptions? options = null, CancellationToken token = default);

	Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default);

	Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default);
}
