/*
 * Read-only list of DataField entries that hands out typed field adders for one owner type through
 * ForType.
 */
using System.Collections.Generic;

namespace OblaRo.Data;

public interface IDataFields : IReadOnlyList<DataField>
{
    IDataFieldAdder<TOwner> ForType<TOwner>() where TOwner : ISerializable;

    DataObjectType SerializingType { get; }

    string SerializingSubType { get; }
}
