using System;
using System.Collections;
using System.Collections.Generic;

namespace OblaRo.Data;

public interface IDataFieldAdder<TOwner> where TOwner : ISerializable
{
    /// <summary>
    /// Adds a field holding a list of serializable children. The getter must return the list.
    /// </summary>
    IDataFieldAdder<TOwner> AddListField<TValue>(string name, Func<TOwner, TValue> getter) where TValue : IEnumerable<ISerializable>, IList;

    /// <summary>
    /// Getter only, for a nested serializable value.
    /// </summary>
    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getter) where TValue : ISerializable;

    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getter, Action<TOwner, TValue> setter);

    /// <summary>
    /// key marks this field as the primary or foreign key used to link parent and child records.
    /// </summary>
    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getter, Action<TOwner, TValue> setter, DataKeyField key);
}
