using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo.Models;

/// <summary>
/// What all media records share: the record class of each media type, the types of each level,
/// labels and file paths built from the record's fields, and the transcript sync test.
/// </summary>
public static class MediaRecord
{
    private static readonly Dictionary<MediaType, Type> RecordTypes = new()
    {
        [MediaType.Document] = typeof(Document),
        [MediaType.Audiovisual] = typeof(Audiovisual),
        [MediaType.MediaScript] = typeof(MediaScript),
        [MediaType.Page] = typeof(Page),
        [MediaType.AudiovisualSegment] = typeof(AudiovisualSegment),
        [MediaType.MediaScene] = typeof(MediaScene),
        [MediaType.Treatment] = typeof(Treatment),
        [MediaType.Clip] = typeof(Clip),
        [MediaType.Deposition] = typeof(Deposition),
        [MediaType.Designation] = typeof(Designation),
        [MediaType.Link] = typeof(Link),
        [MediaType.DesignationScript] = typeof(DesignationScript),
        [MediaType.DepositionSegment] = typeof(DepositionSegment),
        [MediaType.DesignationScene] = typeof(DesignationScene),
        [MediaType.TimelineScript] = typeof(TimelineScript),
        [MediaType.TimelineScene] = typeof(TimelineScene),
    };

    private static readonly Dictionary<Type, MediaType> MediaTypes = RecordTypes.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>
    /// Every media type a record can have.
    /// </summary>
    public static readonly MediaType[] AllMediaTypes = RecordTypes.Keys.ToArray();

    public static readonly Type[] AllTypes = RecordTypes.Values.ToArray();

    public static readonly Type[] L1Types = TypesOfLevel(1);

    public static readonly Type[] L2Types = TypesOfLevel(2);

    public static readonly Type[] L3Types = TypesOfLevel(3);

    public static readonly Type[] L4Types = TypesOfLevel(4);

    /// <summary>
    /// The record classes below level one.
    /// </summary>
    public static readonly Type[] ChildTypes = L2Types.Concat(L3Types).Concat(L4Types).ToArray();

    /// <summary>
    /// The record classes that point at another record (scenes and links).
    /// </summary>
    public static readonly Type[] TypesWithAttachments =
        { typeof(MediaScene), typeof(DesignationScene), typeof(TimelineScene), typeof(Link) };

    /// <summary>
    /// The media type of a record class; None for a class that is not a media record.
    /// </summary>
    public static MediaType GetMediaType(this Type? type)
        => type != null && MediaTypes.TryGetValue(type, out var mediaType) ? mediaType : MediaType.None;

    /// <summary>
    /// The record class of a media type; null for None.
    /// </summary>
    public static Type? GetRecordType(MediaType mediaType)
        => RecordTypes.TryGetValue(mediaType, out var type) ? type : null;

    /// <summary>
    /// True with the type when all records are media of one type; false for none or mixed types.
    /// </summary>
    public static bool TryGetSingleMediaType(IEnumerable<IRecord> records, out MediaType mediaType)
    {
        var types = records.Select(r => (r as IMediaRecord)?.MediaType ?? MediaType.None).Distinct().ToList();
        mediaType = types.Count == 1 ? types[0] : MediaType.None;
        return mediaType != MediaType.None;
    }

    /// <summary>
    /// The record's label from the chosen fields, joined by " - "; the barcode when none of the
    /// fields has a value. No record field holds an exhibit number, so Exhibit adds nothing.
    /// </summary>
    public static string GetLabel(this IMediaRecord record, MediaLabelField fields)
    {
        var parts = new List<string?>();

        if (fields.HasFlag(MediaLabelField.Barcode))
            parts.Add(record.Barcode);
        if (fields.HasFlag(MediaLabelField.Name))
            parts.Add(record.Name);
        if (fields.HasFlag(MediaLabelField.DisplayOrder) && record is IChildRecord child)
            parts.Add(child.DisplayOrder.ToString());
        if (fields.HasFlag(MediaLabelField.Filename) && record is IRecordWithFile withFile)
            parts.Add(withFile.Filename);
        if (fields.HasFlag(MediaLabelField.BatesNumber) && record is IL2Media l2)
            parts.Add(l2.BatesNumber);

        var label = string.Join(" - ", parts.Where(p => !string.IsNullOrEmpty(p)));
        return label.Length > 0 ? label : record.Barcode ?? string.Empty;
    }

    /// <summary>
    /// The folder of the record's file, relative to its case folder: the stored relative path of
    /// level-one and level-two media, the default folder of an annotation.
    /// </summary>
    public static string GetRelativeFolderPath(IRecordWithFile record)
        => record switch
        {
            IL1Media l1 => l1.RelativePath,
            IL2Media l2 => l2.RelativePath,
            IAnnotationRecord annotation => annotation.GetDefaultRelativeFolderPath(),
            _ => null,
        } ?? string.Empty;

    /// <summary>
    /// The record's file, relative to its case folder.
    /// </summary>
    public static string GetRelativeFilePath(IRecordWithFile record)
    {
        var folder = GetRelativeFolderPath(record);
        var filename = record.Filename ?? string.Empty;
        return folder.Length == 0 ? filename : Path.Combine(folder, filename);
    }

    /// <summary>
    /// The absolute path of the record's file; true when the file is there.
    /// </summary>
    public static bool TryFindExistingMediaPath(IRecordWithFile record, out string? absolutePath)
    {
        absolutePath = record.GetAbsoluteFilePath();
        return absolutePath != null && record.FileExists;
    }

    /// <summary>
    /// A deposition's transcript is synced when it has video: an unsynced deposition holds the
    /// no-sync placeholder as its file.
    /// </summary>
    public static bool IsTranscriptSynced(this Deposition? deposition) => deposition?.Filename != Constants.FilenameNoSync;

    public static bool IsTranscriptSynced(this DepositionSegment? segment) => segment?.Filename != Constants.FilenameNoSync;

    public static bool IsTranscriptSynched(this DepositionSegment? segment) => IsTranscriptSynced(segment);

    /// <summary>
    /// The same test on a segment's stored file path.
    /// </summary>
    public static bool IsTranscriptSynched(string? relativePath) => Path.GetFileName(relativePath) != Constants.FilenameNoSync;

    /// <summary>
    /// Puts the designation's links in order of their start time and renumbers them; gives the
    /// links whose display order changed.
    /// </summary>
    public static IReadOnlyArray<Link> SortChildrenByStartTime(Designation designation)
    {
        var links = designation.Children.ReadOnly.OrderBy(l => l.StartTime).ToList();
        var changed = new List<Link>();

        for (var i = 0; i < links.Count; i++)
        {
            if (links[i].DisplayOrder == i + 1)
                continue;

            links[i].DisplayOrder = i + 1;
            changed.Add(links[i]);
        }

        designation.Children.Sort((a, b) => a.DisplayOrder.CompareTo(b.DisplayOrder));
        return changed.AsReadOnlyArray();
    }

    /// <summary>
    /// Judged from the stored counts, without loading siblings: true when the record's display
    /// order is below its parent's child count.
    /// </summary>
    public static bool HasNextSiblingProbably(this IL2Media? media)
        => media?.Parent is { } parent && media.DisplayOrder < parent.ChildCount;

    private static Type[] TypesOfLevel(int level)
        => RecordTypes.Where(kv => kv.Key.GetLevel() == level).Select(kv => kv.Value).ToArray();
}
