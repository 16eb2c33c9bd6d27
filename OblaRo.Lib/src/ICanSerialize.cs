/*
 * Contract exposing an object's data fields, object type and subtype for serialization.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo
{
    public interface ICanSerialize
    {
        IReadOnlyArray<DataField> DataFields { get; }
        DataObjectType Type { get; }
        string SubType { get; }
    }
}
