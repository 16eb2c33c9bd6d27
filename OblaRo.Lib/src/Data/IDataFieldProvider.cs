using OblaRo.Collections;

namespace OblaRo.Data;

public interface IDataFieldProvider
{
    /// <summary>
    /// When doNotSetPrimaryKey is set, the destination keeps its own primary key and so stays a
    /// separate row.
    /// </summary>
    void CopyValues(ISerializable source, ISerializable destination, bool deepCopy, bool doNotSetPrimaryKey = false);

    /// <summary>
    /// Compares the two objects field by field, numbers within the given tolerance.
    /// </summary>
    bool AreValuesEquivalent(ISerializable x, ISerializable y, Tolerance tolerance);

    IReadOnlyArray<DataField> Fields { get; }

    DataObjectType SerializingType { get; }

    string SerializingSubType { get; }
}
