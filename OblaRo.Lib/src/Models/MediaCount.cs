/*
 * Counts items per media type. The constructor seeds every defined MediaType with zero, so the
 * indexer works for any enum value before anything is added. Add accumulates onto the current
 * count.
 */
using System.Collections;

namespace OblaRo.Models;

public class MediaCount : IReadOnlyDictionary<MediaType, int>
{
	private readonly Dictionary<MediaType, int> _dict;

	public int this[MediaType key] => _dict[key];

	public IEnumerable<MediaType> Keys => _dict.Keys;

	public IEnumerable<int> Values => _dict.Values;

	public int Count => _dict.Count;

	public MediaCount()
	{
		_dict = new Dictionary<MediaType, int>();

		foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
		{
			Add(mediaType, 0);
		}
	}

	public void Add(MediaType mediaType, int count = 1)
	{
		// The count may be negative, so Add(type, -1) lowers a total; an undefined enum value gets
		// a fresh entry.
		_dict[mediaType] = (_dict.TryGetValue(mediaType, out var current) ? current : 0) + count;
	}

	public bool ContainsKey(MediaType key) => _dict.ContainsKey(key);

	public IEnumerator<KeyValuePair<MediaType, int>> GetEnumerator() => _dict.GetEnumerator();

	public bool TryGetValue(MediaType key, out int value) => _dict.TryGetValue(key, out value);

	IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)_dict).GetEnumerator();
}
