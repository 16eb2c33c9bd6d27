using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo;

/// <summary>
/// An object stored field by field: Type and SubType tag its class, and DataFields read and write
/// each stored value.
/// </summary>
public interface ISerializable
{
    DataObjectType Type { get; }

    string? SubType { get; }

    IReadOnlyArray<DataField> DataFields { get; }
}
