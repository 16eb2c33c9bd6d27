/*
 * Keeps tallies of counts by media type for each L1 media, exposed as a read-only dictionary. Keys
 * are compared with an equivalence comparer rather than by reference, so equivalent records share
 * one entry, and GetCount adds up a type's count across all entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Comparers;

namespace OblaRo.Models
{
	public class MediaCounts : IReadOnlyDictionary<IL1Media, MediaCount>
	{
		public bool TryAdd(IL1Media l1)
		{
			if (_dict.ContainsKey( l1 ))
				return false;

			var mediaCount = new MediaCount();
			mediaCount.Add( l1.MediaType, 1 );
			_dict.Add( l1, new MediaCount() );
			return true;
		}

		/// <summary>
		/// Makes sure an entry for l1 exists, then adds count under mediaType in that entry, so
		/// repeated calls accumulate.
		/// </summary>
		public void Add(IL1Media l1, MediaType mediaType, int count = 1)
		{
			TryAdd( l1 );
			_dict[l1].Add( mediaType, count );
		}

		public int GetCount(MediaType type)
		{
			var count = 0;
			foreach (var kvp in _dict)
				count += kvp.Value[type];

			return count;
		}

		public bool ContainsKey(IL1Media key)
		{
			return _dict.ContainsKey( key );
		}

		public IEnumerator<KeyValuePair<IL1Media, MediaCount>> GetEnumerator()
		{
			return _dict.GetEnumerator();
		}

		public bool TryGetValue(IL1Media key, [MaybeNullWhen(false)] out MediaCount value)
		{
			return _dict.TryGetValue( key, out value );
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _dict.GetEnumerator();
		}

		public MediaCount this[IL1Media key]
		{
			get { return _dict[key]; }
		}

		public IEnumerable<IL1Media> Keys
		{
			get { return _dict.Keys; }
		}

		public IEnumerable<MediaCount> Values
		{
			get { return _dict.Values; }
		}

		public int Count
		{
			get { return _dict.Count; }
		}

		private readonly Dictionary<IL1Media, MediaCount> _dict = new Dictionary<IL1Media, MediaCount>(EquivalenceComparer<IRecord>.Default);
	}
}
