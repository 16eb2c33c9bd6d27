/*
 * Represents a hierarchical media barcode of one to four levels: a text level-one id followed by
 * up to three integer child numbers, written with dots, such as "A12.3.7". Values are built from
 * records by walking up parent ids, or parsed from text. Parsing splits off trailing numeric parts
 * and can normalize the first part. Equality and ordering are delegated to MediaIdComparer.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;

namespace OblaRo.Models;

public readonly struct MediaId : IComparable<MediaId>, IEquatable<MediaId>
{
	public static readonly char[] AllowedInId = { '-', '_' };

	private const char SeparatorReplacement = '_';

	private static readonly string EmptyL1Id = "0";

	/// <summary>
	/// These placeholders have Level 1 to 4 and the id "0", so they are not IsEmpty, which needs
	/// Level 0.
	/// </summary>
	public static MediaId EmptyL1 { get; } = new(EmptyL1Id);
	public static MediaId EmptyL2 { get; } = new(EmptyL1Id, 0);
	public static MediaId EmptyL3 { get; } = new(EmptyL1Id, 0, 0);
	public static MediaId EmptyL4 { get; } = new(EmptyL1Id, 0, 0, 0);

	public const char Separator = '.';

	public MediaId(IMediaRecord record)
	{
		// A child whose parent is missing is built on the matching empty placeholder, so an orphan
		// level-two record with barcode 5 gives "0.5". An unrecognized record gives EmptyL1.
		this = record switch
		{
			IL1Media l1 => new MediaId(l1),
			IL2Media l2 => new MediaId(l2, l2.Parent?.MediaId ?? EmptyL1),
			IL3Media l3 => new MediaId(l3, l3.Parent?.MediaId ?? EmptyL2),
			IL4Media l4 => new MediaId(l4, l4.Parent?.MediaId ?? EmptyL3),
			_ => EmptyL1
		};
	}

	public MediaId(IL1Media record)
	{
		Id = record.Id ?? EmptyL1Id;
		SortId = BarcodeHelper.GenerateSortableId(Id);
		L2BarcodeId = L3BarcodeId = L4BarcodeId = 0;
		Level = 1;
	}

	public MediaId(IChildMediaRecord record, MediaId parentMediaId)
	{
		// The level-one id comes from the parent, the record supplies its own level's number, and
		// the other levels come from the parent. For example, parent "A12.3" plus a level-three
		// record with BarcodeId 7 gives "A12.3.7".
		Id = parentMediaId.Id;
		SortId = parentMediaId.SortId;

		switch (record)
		{
			case IL2Media:
				Level = 2;
				break;
			case IL3Media:
				Level = 3;
				break;
			case IL4Media:
				Level = 4;
				break;
			default:
				Level = 0;
				Guard.ThrowUnexpected();
				break;
		}

		L2BarcodeId = record is IL2Media l2 ? l2.BarcodeId : parentMediaId.L2BarcodeId;
		L3BarcodeId = record is IL3Media l3 ? l3.BarcodeId : parentMediaId.L3BarcodeId;
		L4BarcodeId = record is IL4Media l4 ? l4.BarcodeId : parentMediaId.L4BarcodeId;
	}

	public MediaId(string l1)
		: this(l1, Array.Empty<int>())
	{
	}

	public MediaId(string l1, int l2)
		: this(l1, new[] { l2 })
	{
	}

	public MediaId(string l1, int l2, int l3)
		: this(l1, new[] { l2, l3 })
	{
	}

	public MediaId(string l1, int l2, int l3, int l4)
		: this(l1, new[] { l2, l3, l4 })
	{
	}

	private MediaId(string l1, params int[] childLevels)
	{
		Id = l1 ?? "0";
		SortId = BarcodeHelper.GenerateSortableId(Id);
		L2BarcodeId = (childLevels.Length >= 1) ? childLevels[0] : 0;
		L3BarcodeId = (childLevels.Length >= 2) ? childLevels[1] : 0;
		L4BarcodeId = (childLevels.Length >= 3) ? childLevels[2] : 0;
		// The level is one more than the number of child values, so ("A12", 3, 7) gives Level 3.
		Level = childLevels.Length + 1;
	}

	public override string ToString()
	{
		return Level switch
		{
			1 => Id,
			2 => $"{Id}.{L2BarcodeId}",
			3 => $"{Id}.{L2BarcodeId}.{L3BarcodeId}",
			4 => $"{Id}.{L2BarcodeId}.{L3BarcodeId}.{L4BarcodeId}",
			_ => string.Empty,
		};
	}

	public override bool Equals(object? obj)
		=> (obj is MediaId id) && Equals(id);

	public override int GetHashCode()
	{
		int hashCode = SortId.GetHashCode();

		int[] details = {
			L2BarcodeId, L3BarcodeId, L4BarcodeId,
			Level
		};

		for (int i = 0; i < details.Length; i++)
		{
			// Each level's hash is shifted by a further 5 bits before it is XORed onto the hash of
			// SortId.
			hashCode ^= details[i].GetHashCode() >> (i * 5);
		}

		return hashCode;
	}

	public int CompareTo(MediaId other)
		=> MediaIdComparer.Default.Compare(this, other);

	public bool Equals(MediaId other)
		=> MediaIdComparer.Default.Equals(this, other);

	public MediaId Reduce(int maxLevel)
	{
		// This only ever shortens the id. For example, "A12.3.7".Reduce(2) gives "A12.3", while a
		// maxLevel of zero or less returns the id unchanged.
		if (maxLevel < Level)
		{
			return maxLevel switch
			{
				1 => new MediaId(Id),
				2 => new MediaId(Id, L2BarcodeId),
				3 => new MediaId(Id, L2BarcodeId, L3BarcodeId),
				4 => new MediaId(Id, L2BarcodeId, L3BarcodeId, L4BarcodeId),
				_ => this
			};
		}

		return this;
	}

	public static bool TryParse(string mediaId, out MediaId value)
		=> TryParse(mediaId, MediaIdParseOption.None, out value);

	public static bool TryParse(string mediaId, MediaIdParseOption options, out MediaId value)
	{
		value = EmptyL1;

		if (string.IsNullOrWhiteSpace(mediaId))
		{
			return false;
		}

		mediaId = mediaId.Trim();

		string[] idParts;

		// Separator replacement takes precedence over ForceL1Media; each of them keeps the whole
		// text as one level-one part.
		if (options.HasFlag(MediaIdParseOption.ReplaceSeparatorsWithUnderscores))
		{
			idParts = new[] { mediaId.Replace(Separator, SeparatorReplacement) };
		}
		else if (options.HasFlag(MediaIdParseOption.ForceL1Media))
		{
			idParts = new[] { mediaId };
		}
		else
		{
			// Trailing dots are dropped first, so "A12.3." parses like "A12.3".
			idParts = SplitOnSeparators(mediaId.TrimEnd(Separator));
		}

		if (idParts.Length == 0)
		{
			return false;
		}

		// These normalizations apply only to the level-one part, never to the numeric levels.
		if (options.HasFlag(MediaIdParseOption.ConvertToUppercase))
		{
			idParts[0] = idParts[0].ToUpper();
		}

		if (options.HasFlag(MediaIdParseOption.RemoveInvalidCharacters))
		{
			idParts[0] = RemoveInvalidIdChars(idParts[0]);
		}

		if (options.HasFlag(MediaIdParseOption.RemoveLeadingZeroes))
		{
			string trimmed = idParts[0].TrimStart('0');
			// An id made only of zeroes would trim to nothing, so it becomes "0".
			idParts[0] = trimmed.Length > 0 ? trimmed : EmptyL1Id;
		}

		try
		{
			switch (idParts.Length)
			{
				case 1:
					value = new MediaId(idParts[0]);
					return true;
				case 2:
					value = new MediaId(idParts[0], int.Parse(idParts[1]));
					return true;
				case 3:
					value = new MediaId(idParts[0], int.Parse(idParts[1]), int.Parse(idParts[2]));
					return true;
				case 4:
					value = new MediaId(idParts[0], int.Parse(idParts[1]), int.Parse(idParts[2]), int.Parse(idParts[3]));
					return true;
			}
		}
		catch (FormatException)
		{
		}

		return false;
	}

	public static bool TryParseEach(ICollection<string>? mediaIds, out IReadOnlyArray<MediaId> values)
	{
		// Parsing is all or nothing: the first failure returns false and leaves values empty.
		values = ReadOnlyArray<MediaId>.Empty;

		if (mediaIds == null)
		{
			return false;
		}

		var tempList = new List<MediaId>(mediaIds.Count);

		foreach (string? str in mediaIds)
		{
			if (!TryParse(str, out var id))
			{
				return false;
			}

			tempList.Add(id);
		}

		values = tempList.AsReadOnlyArray();

		return true;
	}

	public static string[] SplitOnSeparators(string mediaId, int maxLevel = 4, int minLevel = 1)
	{
		if (mediaId == null || string.IsNullOrWhiteSpace(mediaId))
		{
			return Array.Empty<string>();
		}

		string[] split = mediaId.Split(Separator);
		var	result = new List<string>();

		// The string is scanned from the right, taking numeric parts until a non-number or three
		// child levels have been taken, and the rest is joined as the level-one id. For example,
		// "AB.C.5.2" gives ["AB.C","5","2"] and "1.2.3.4.5" gives ["1.2","3","4","5"].
		for (int i = split.Length - 1; i >= 0; i--)
		{
			if (!int.TryParse(split[i], out int n) || result.Count == 3)
			{
				result.Add(JoinWithSeparators(split.Take(i + 1)));
				break;
			}

			// A numeric part is stored as its parsed number, so "007.1" yields the parts "7" and
			// "1".
			result.Add(n.ToString());
		}

		result.Reverse();

		return result.Skip(minLevel - 1).Take(maxLevel - minLevel + 1).ToArray();
	}

	public static string JoinWithSeparators(IEnumerable<string> parts)
	{
		return (parts != null)
			? string.Join(Separator.ToString(), parts)
			: string.Empty;
	}

	private static string? RemoveInvalidIdChars(string? str)
	{
		if (str == null)
		{
			return null;
		}

		str = str.TrimNonAlphanumeric();

		string id = string.Empty;

		// Letters, digits, '-' and '_' are kept, a dot becomes '_', and anything else is dropped,
		// so "A-1.b" becomes "A-1_b".
		foreach (char c in str)
		{
			if (char.IsLetterOrDigit(c) || AllowedInId.Contains(c))
			{
				id += c;
				continue;
			}

			if (c == Separator)
			{
				id += "_";
			}
		}
		return id;
	}

	public static bool operator ==(MediaId x, MediaId y) => x.Equals(y);
	public static bool operator !=(MediaId x, MediaId y) => !x.Equals(y);

	public bool IsEmpty => Level == 0;

	public string SortId { get; }

	public string Id { get; }

	public int Level { get; }

	public int L2BarcodeId { get; }

	public int L3BarcodeId { get; }

	public int L4BarcodeId { get; }
}
