/*
 * An indexed list of data fields tagged with the serializing type and optional subtype they
 * describe. ForType returns an adder bound to this list for registering the fields of one owner
 * type.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;

public class DataFieldList : IndexedList<DataField>, IDataFields
{
    public DataObjectType SerializingType { get; }
    public string? SerializingSubType { get; }
    
    public DataFieldList(DataObjectType serializingType, string? subType = null)
    {
        SerializingType = serializingType;
        SerializingSubType = subType;
    }

    public IDataFieldAdder<TOwner> ForType<TOwner>() where TOwner : ISerializable
    {
        return new DataFieldAdder<TOwner>(this);
    }
}
