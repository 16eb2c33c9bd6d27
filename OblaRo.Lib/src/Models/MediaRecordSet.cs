using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Models;

/// <summary>
/// The records behind one shown medium: the media record shown, the record that led to it (itself,
/// a link or a scene), the record whose file holds the media (a page or segment), and the script
/// scene it is shown in, if any.
/// </summary>
public readonly struct MediaRecordSet : IEquatable<MediaRecordSet>, IEquivalence
{
    public static MediaRecordSet Empty { get; }

    public MediaRecordSet(IMediaRecord? mediaRecord, IMediaRecord? referringRecord, IMediaSourceRecord? mediaSourceRecord, ISceneRecord? sceneRecord = null)
    {
        MediaRecord = mediaRecord;
        ReferringRecord = referringRecord;
        MediaSourceRecord = mediaSourceRecord;
        SceneRecord = sceneRecord;
    }

    public IMediaRecord? MediaRecord { get; }

    public IMediaRecord? ReferringRecord { get; }

    public IMediaSourceRecord? MediaSourceRecord { get; }

    public ISceneRecord? SceneRecord { get; }

    /// <summary>
    /// A set without a media record shows nothing.
    /// </summary>
    public bool IsEmpty => MediaRecord is null;

    /// <summary>
    /// The sets to show for a record, in the order they are shown: a script gives one for each of
    /// its scenes; a scene or link gives those of the media attached to it, referred to by the
    /// scene or link; any other media record gives one, with the record whose file holds its media.
    /// A document gives its first page's, as that page shown by its ID gives it (the page is the
    /// media shown, and the record that led to it unless a link or scene did). Records without
    /// media give none.
    /// </summary>
    public static async Task<IReadOnlyArray<MediaRecordSet>> Create(IRecord record, IRepositoryReadContext repo)
    {
        var sets = new List<MediaRecordSet>();
        await AddSets(record, record, null, repo, sets);
        return sets.AsReadOnlyArray();
    }

    private static async Task AddSets(IRecord record, IRecord referringRecord, ISceneRecord? sceneRecord, IRepositoryReadContext repo, List<MediaRecordSet> sets)
    {
        switch (record)
        {
            case IScriptRecord script:
            {
                await script.LoadChildren(repo);
                foreach (var scene in script.Children.ReadOnly.OfType<ISceneRecord>())
                    await AddSets(scene, scene, scene, repo, sets);
                return;
            }
            case IRecordWithAttachment withAttachment:
            {
                sceneRecord ??= withAttachment as ISceneRecord;
                if (withAttachment.Attachment is null)
                    await repo.LoadAssociatedRecords(new IRecord[] { withAttachment });
                if (withAttachment.Attachment is IMediaRecord attachment)
                    await AddSets(attachment, referringRecord, sceneRecord, repo, sets);
                return;
            }
            case IMediaRecord media:
            {
                // A first-level record takes its media from its first child, so the children must
                // be loaded.
                if (media is IL1Media l1)
                    await l1.LoadChildren(repo);
                if (media is Document && media.MediaSourceRecord is Page page)
                    (referringRecord, media) = (referringRecord == media ? page : referringRecord, page);
                if (media.MediaSourceRecord is IMediaSourceRecord source)
                    sets.Add(new MediaRecordSet(media, referringRecord as IMediaRecord ?? media, source, sceneRecord));
                return;
            }
        }
    }

    /// <summary>
    /// Sets are equivalent when each of their records is the same or equivalent.
    /// </summary>
    public bool IsEquivalent(MediaRecordSet other) =>
        AreEquivalent(MediaRecord, other.MediaRecord) &&
        AreEquivalent(ReferringRecord, other.ReferringRecord) &&
        AreEquivalent(MediaSourceRecord, other.MediaSourceRecord) &&
        AreEquivalent(SceneRecord, other.SceneRecord);

    public bool IsEquivalent(MediaRecordSet other, Tolerance tolerance) => IsEquivalent(other);

    bool IEquivalence.IsEquivalent(object? other) => other is MediaRecordSet set && IsEquivalent(set);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is MediaRecordSet set && IsEquivalent(set);

    private static bool AreEquivalent(IRecord? x, IRecord? y) => ReferenceEquals(x, y) || (x is not null && y is not null && x.IsEquivalent(y));

    /// <summary>
    /// Sets are equal when they hold the same record instances.
    /// </summary>
    public bool Equals(MediaRecordSet other) =>
        ReferenceEquals(MediaRecord, other.MediaRecord) &&
        ReferenceEquals(ReferringRecord, other.ReferringRecord) &&
        ReferenceEquals(MediaSourceRecord, other.MediaSourceRecord) &&
        ReferenceEquals(SceneRecord, other.SceneRecord);

    public override bool Equals(object? obj) => obj is MediaRecordSet other && Equals(other);

    public override int GetHashCode() =>
        ((MediaRecord?.GetHashCode() ?? 0) * 397) ^ (ReferringRecord?.GetHashCode() ?? 0) ^
        ((MediaSourceRecord?.GetHashCode() ?? 0) * 31) ^ (SceneRecord?.GetHashCode() ?? 0);

    public static bool operator ==(MediaRecordSet left, MediaRecordSet right) => left.Equals(right);

    public static bool operator !=(MediaRecordSet left, MediaRecordSet right) => !left.Equals(right);
}
