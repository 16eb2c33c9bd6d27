/*
 * Pairs a database id with a media id to identify a stored media record. Equality needs both parts
 * to match, while ordering and the comparison operators look only at DatabaseId. TryParse builds a
 * key from two strings, and both must parse for it to succeed.
 */
namespace OblaRo.Models;

public readonly struct MediaDatabaseKey : IComparable<MediaDatabaseKey>, IEquatable<MediaDatabaseKey>
{
	/// <summary>
	/// A key counts as empty only when both parts are empty.
	/// </summary>
	public bool IsEmpty
		=> DatabaseId.IsEmpty && MediaId.IsEmpty;

	public int AutoId
		=> IsEmpty ? 0 : DatabaseId.PrimaryKey;

	public DatabaseId DatabaseId { get; }

	public MediaId MediaId { get; }

	public MediaDatabaseKey(IMediaRecord record)
		: this(record.DatabaseId, record.MediaId)
	{
	}

	public MediaDatabaseKey(DatabaseId databaseId, MediaId mediaId)
	{
		DatabaseId = databaseId;
		MediaId = mediaId;
	}

	/// <summary>
	/// If either part fails to parse, the method returns false and the out value is the default
	/// key.
	/// </summary>
	public static bool TryParse(Type l1Type, string databaseId, string mediaId, out MediaDatabaseKey value)
	{
		if (!DatabaseId.TryParse(l1Type, databaseId, out var id))
		{
			value = default;
			return false;
		}
		if (!MediaId.TryParse(mediaId, out var k))
		{
			value = default;
			return false;
		}

		value = new MediaDatabaseKey(id, k);
		return true;
	}

	public int CompareTo(MediaDatabaseKey other)
	{
		// Ordering ignores MediaId, so keys with the same DatabaseId sort together whatever their
		// media ids.
		return DatabaseId.CompareTo(other.DatabaseId);
	}

	public bool Equals(MediaDatabaseKey other)
	{
		return DatabaseId.Equals(other.DatabaseId) && MediaId.Equals(other.MediaId);
	}

	public override bool Equals(object? obj)
		=> (obj is MediaDatabaseKey key) && Equals(key);

	public override int GetHashCode()
	{
		return DatabaseId.GetHashCode() | MediaId.GetHashCode();
	}

	public static bool operator ==(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return !left.Equals(right);
	}

	public static bool operator <(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return left.CompareTo(right) < 0;
	}

	public static bool operator <=(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return left.CompareTo(right) <= 0;
	}

	public static bool operator >(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return left.CompareTo(right) > 0;
	}

	public static bool operator >=(MediaDatabaseKey left, MediaDatabaseKey right)
	{
		return left.CompareTo(right) >= 0;
	}
}
