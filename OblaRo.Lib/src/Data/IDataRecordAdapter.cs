using System.Data;
using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo.Data;

/// <summary>
/// Reads the fields of a record from the current row of a data reader.
/// </summary>
public interface IDataRecordAdapter : IDataObject
{
    IDataRecord Source { get; }

    ISerializer Serializer { get; }

    IReadOnlyArray<DataField> Fields { get; }

    /// <summary>
    /// Gets the text put before each field name to find its column, for rows that join tables.
    /// </summary>
    string? SourceFieldNamePrefix { get; }

    DataValue Get(DataField field);
}
