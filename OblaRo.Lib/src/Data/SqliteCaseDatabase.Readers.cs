using System.Data;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Data;

/// <summary>
/// Row readers for the case queries. Media keys come as a media type (read as its level-one type)
/// followed by the keys of levels one to four, where a missing level is 0 or NULL.
/// </summary>
partial class SqliteCaseDatabase
{
    private static bool TryGetMediaDatabaseId(IDataRecord record, out DatabaseId value)
        => TryGetMediaDatabaseId(record, 0, out value);

    /// <summary>
    /// Reads the media type at <paramref name="first"/> and the four keys after it.
    /// </summary>
    private static bool TryGetMediaDatabaseId(IDataRecord record, int first, out DatabaseId value)
    {
        value = DatabaseId.Empty;
        if (record.IsDBNull(first))
            return false;

        var rootType = MediaRecord.GetRecordType(((MediaType)Convert.ToInt32(record.GetValue(first))).GetL1MediaType());
        var keys = new List<int>(4);
        for (var i = first + 1; i <= first + 4; i++)
        {
            var key = GetInt32OrZero(record, i);
            if (key <= 0)
                break;
            keys.Add(key);
        }

        if (rootType == null || keys.Count == 0)
            return false;

        value = new DatabaseId(rootType, keys.ToArray());
        return true;
    }

    /// <summary>
    /// A media key followed by its barcode: the level-one id text and the barcode numbers of
    /// levels two to four.
    /// </summary>
    private static bool TryGetMediaDatabaseKey(IDataRecord record, out MediaDatabaseKey value)
    {
        value = default;
        if (!TryGetMediaDatabaseId(record, out var databaseId))
            return false;

        var l1 = record.IsDBNull(5) ? null : record.GetString(5);
        var barcodes = new[] { GetInt32OrZero(record, 6), GetInt32OrZero(record, 7), GetInt32OrZero(record, 8) };
        var mediaId = databaseId.Count switch
        {
            1 => new MediaId(l1),
            2 => new MediaId(l1, barcodes[0]),
            3 => new MediaId(l1, barcodes[0], barcodes[1]),
            _ => new MediaId(l1, barcodes[0], barcodes[1], barcodes[2]),
        };

        value = new MediaDatabaseKey(databaseId, mediaId);
        return true;
    }

    /// <summary>
    /// A media key, its barcode, a duration in seconds, and the folder and name of its file.
    /// </summary>
    private static bool TryGetSegmentSummary(IDataRecord record, out SegmentSummary value)
    {
        value = null!;
        if (!TryGetMediaDatabaseKey(record, out var key))
            return false;

        var folder = record.IsDBNull(10) ? string.Empty : record.GetString(10);
        var filename = record.IsDBNull(11) ? string.Empty : record.GetString(11);
        value = new SegmentSummary
        {
            Key = key,
            Duration = TimeSpan.FromSeconds(GetDoubleOrZero(record, 9)),
            RelativePath = folder.Length == 0 ? filename : System.IO.Path.Combine(folder, filename),
        };
        return true;
    }

    /// <summary>
    /// A highlighter, the number of its designations and their length in seconds.
    /// </summary>
    private static bool TryGetDesignationSummary(IDataRecord record, out DesignationSummary value)
    {
        value = new DesignationSummary
        {
            HighlighterId = GetInt32OrZero(record, 0),
            DesignationCount = GetInt32OrZero(record, 1),
            Duration = TimeSpan.FromSeconds(GetDoubleOrZero(record, 2)),
        };
        return true;
    }

    private static bool TryGetIntegerByMediaDatabaseId(IDataRecord record, out Tuple<DatabaseId, int> value)
    {
        value = null!;
        if (!TryGetMediaDatabaseId(record, out var databaseId) || record.IsDBNull(5))
            return false;

        value = Tuple.Create(databaseId, Convert.ToInt32(record.GetValue(5)));
        return true;
    }

    private static bool TryGetTwoMediaDatabaseIds(IDataRecord record, out Tuple<DatabaseId, DatabaseId> value)
    {
        value = null!;
        if (!TryGetMediaDatabaseId(record, 0, out var first) || !TryGetMediaDatabaseId(record, 5, out var second))
            return false;

        value = Tuple.Create(first, second);
        return true;
    }

    /// <summary>
    /// A key and a count; a missing count is 0.
    /// </summary>
    private static bool TryGetCountByKey(IDataRecord record, out Tuple<int, int> value)
    {
        value = null!;
        if (record.IsDBNull(0))
            return false;

        value = Tuple.Create(Convert.ToInt32(record.GetValue(0)), GetInt32OrZero(record, 1));
        return true;
    }

    private static bool TryGetNumber(IDataRecord record, out double value)
    {
        value = 0;
        if (record.IsDBNull(0))
            return false;

        value = Convert.ToDouble(record.GetValue(0));
        return true;
    }

    /// <summary>
    /// A notebook's key and the keys of its ancestors, from the root down.
    /// </summary>
    private static bool TryGetNotebookDatabaseId(IDataRecord record, out DatabaseId value)
        => TryGetNotebookDatabaseId(record, false, out value);

    /// <summary>
    /// A notebook's key and then the keys of its parent, grandparent and so on.
    /// </summary>
    private static bool TryGetNotebookAscDatabaseId(IDataRecord record, out DatabaseId value)
        => TryGetNotebookDatabaseId(record, true, out value);

    private static bool TryGetNotebookDatabaseId(IDataRecord record, bool ascending, out DatabaseId value)
    {
        var keys = new List<int>(record.FieldCount);
        for (var i = 0; i < record.FieldCount && !record.IsDBNull(i); i++)
        {
            keys.Add(Convert.ToInt32(record.GetValue(i)));
        }

        if (ascending)
            keys.Reverse();

        value = keys.Count == 0 ? DatabaseId.Empty : new DatabaseId(typeof(Notebook), keys.ToArray());
        return keys.Count > 0;
    }

    /// <summary>
    /// The media, scene and link keys of a search match, read from their named columns; a match
    /// without a scene or link leaves those null.
    /// </summary>
    private static bool TryGetRecordSearchResult(IDataRecord record, out RecordSearchResult value)
    {
        value = null!;
        if (!TryGetMediaDatabaseId(record, record.GetOrdinal("media_mediaType"), out var media))
            return false;

        DatabaseId? scene = TryGetMediaDatabaseId(record, record.GetOrdinal("scene_mediaType"), out var s) ? s : null;
        DatabaseId? link = TryGetMediaDatabaseId(record, record.GetOrdinal("link_mediaType"), out var l) ? l : null;
        value = new RecordSearchResult(media, scene, link);
        return true;
    }

    /// <summary>
    /// A script read from its level-one media columns.
    /// </summary>
    private bool TryGetScript(IDataRecord record, out IScriptRecord value)
    {
        value = (DataContext.RecordSources.L1Media.CreateRecord(record) as IScriptRecord)!;
        return value != null;
    }

    /// <summary>
    /// A record of the bulk select: the first column names the table the row comes from, and the
    /// other columns are read by name into a record of the row's media type (or a limit or
    /// transcript).
    /// </summary>
    private bool TryGetFiledValue(IDataRecord record, out IRecord value)
    {
        var location = record.GetString(0);
        var mediaTypeOrdinal = record.GetOrdinal(nameof(MediaType));

        value = location switch
        {
            _ when location == DataContext.RecordSources.Limits.Location[0..2] => DataContext.CreateRecord<Limit>(),
            _ when location == DataContext.RecordSources.Transcripts.Location[0..2] => DataContext.CreateRecord<Transcript>(),
            _ when !record.IsDBNull(mediaTypeOrdinal) => DataContext.CreateRecord((MediaType)Convert.ToInt32(record.GetValue(mediaTypeOrdinal))),
            _ => null!,
        };

        if (value == null)
            return false;

        // One adapter per table is kept while rows come from the same reader, so each column is
        // looked up by name once.
        var adapter = location switch
        {
            "L1" => Reuse(ref _previousAttachmentL1Adapter, record, value),
            "L2" => Reuse(ref _previousAttachmentL2Adapter, record, value),
            "L3" => Reuse(ref _previousAttachmentL3Adapter, record, value),
            _ => Reuse(ref _previousMediaAdapter, record, value),
        };

        adapter.CopyTo(value);
        return true;
    }

    private DataRecordAdapter Reuse(ref DataRecordAdapter adapter, IDataRecord record, IRecord value)
    {
        if (adapter?.Source != record || adapter.Fields != value.DataFields)
            adapter = new DataRecordAdapter(record, value.DataFields, DataContext.DataSerializer);

        return adapter;
    }

    private static int GetInt32OrZero(IDataRecord record, int i) => record.IsDBNull(i) ? 0 : Convert.ToInt32(record.GetValue(i));

    private static double GetDoubleOrZero(IDataRecord record, int i) => record.IsDBNull(i) ? 0 : Convert.ToDouble(record.GetValue(i));
}
