using Humanizer;

namespace OblaRo.Models;

/// <summary>
/// Places each media type in its family: a level-one type and the types that descend from it,
/// one per level.
/// </summary>
public static class MediaTypeExtensions
{
    private static readonly MediaType[][] Families =
    {
        new[] { MediaType.Document, MediaType.Page, MediaType.Treatment },
        new[] { MediaType.Audiovisual, MediaType.AudiovisualSegment, MediaType.Clip },
        new[] { MediaType.Deposition, MediaType.DepositionSegment, MediaType.Designation, MediaType.Link },
        new[] { MediaType.MediaScript, MediaType.MediaScene },
        new[] { MediaType.DesignationScript, MediaType.DesignationScene },
        new[] { MediaType.TimelineScript, MediaType.TimelineScene },
    };

    /// <summary>
    /// The level of the type, 1 for level-one media; 0 for a type that is not media.
    /// </summary>
    public static int GetLevel(this MediaType type)
        => TryFindFamily(type, out var family) ? Array.IndexOf(family, type) + 1 : 0;

    public static bool IsL1MediaType(this MediaType type) => type.GetLevel() == 1;

    public static bool IsL2MediaType(this MediaType type) => type.GetLevel() == 2;

    public static bool IsL3MediaType(this MediaType type) => type.GetLevel() == 3;

    public static bool IsL4MediaType(this MediaType type) => type.GetLevel() == 4;

    /// <summary>
    /// The type at the given level of the family the type belongs to; None when the family has no
    /// such level.
    /// </summary>
    public static MediaType GetMediaTypeAtLevel(this MediaType type, int level)
        => TryFindFamily(type, out var family) && level >= 1 && level <= family.Length
            ? family[level - 1]
            : MediaType.None;

    public static MediaType GetL1MediaType(this MediaType type) => type.GetMediaTypeAtLevel(1);

    public static MediaType GetL2MediaType(this MediaType type) => type.GetMediaTypeAtLevel(2);

    public static MediaType GetL3MediaType(this MediaType type) => type.GetMediaTypeAtLevel(3);

    public static MediaType GetL4MediaType(this MediaType type) => type.GetMediaTypeAtLevel(4);

    /// <summary>
    /// The type one level down; None for the lowest level.
    /// </summary>
    public static MediaType GetChildMediaType(this MediaType type)
        => type.GetLevel() is var level && level > 0 ? type.GetMediaTypeAtLevel(level + 1) : MediaType.None;

    /// <summary>
    /// The type one level up; None for level-one media.
    /// </summary>
    public static MediaType GetParentMediaType(this MediaType type)
        => type.GetLevel() is var level && level > 1 ? type.GetMediaTypeAtLevel(level - 1) : MediaType.None;

    public static bool IsScriptType(this MediaType type)
        => type is MediaType.MediaScript or MediaType.DesignationScript or MediaType.TimelineScript;

    public static bool IsSceneType(this MediaType type)
        => type is MediaType.MediaScene or MediaType.DesignationScene or MediaType.TimelineScene;

    /// <summary>
    /// Audiovisuals and depositions (both audiovisual media) and the records under them.
    /// </summary>
    public static bool IsAudiovisualType(this MediaType type)
        => type.GetL1MediaType() is MediaType.Audiovisual or MediaType.Deposition;

    /// <summary>
    /// Documents and the records under them.
    /// </summary>
    public static bool IsDocumentType(this MediaType type) => type.GetL1MediaType() == MediaType.Document;

    /// <summary>
    /// The type's name in words, e.g. "Media Script".
    /// </summary>
    public static string GetLabel(this MediaType type) => type.Humanize(LetterCasing.Title);

    /// <summary>
    /// The record class of the type; null for a type that is not media.
    /// </summary>
    public static Type? ToType(this MediaType type) => MediaRecord.GetRecordType(type);

    private static bool TryFindFamily(MediaType type, out MediaType[] family)
    {
        family = Families.FirstOrDefault(f => Array.IndexOf(f, type) >= 0)!;
        return family != null;
    }
}
