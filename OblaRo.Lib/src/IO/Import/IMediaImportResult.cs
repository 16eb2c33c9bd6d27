/*
 * The result of a media import: imported records, their database keys, and an emptiness flag.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Import
{
    public interface IMediaImportResult
    {
        IReadOnlyArray<IMediaRecord> ImportedMedia { get; }

        IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; }

        bool IsEmpty { get; }
    }
}
