using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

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

    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue);

    /// <summary>
    /// The field is named after the property that <paramref name="getValue"/> reads.
    /// </summary>
    IDataFieldAdder<TOwner> Add<TValue>(Expression<Func<TOwner, TValue>> getValue, Action<TOwner, TValue> setValue);

    /// <summary>
    /// defaultValue is the value the field stands for when a source holds none.
    /// </summary>
    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue, TValue defaultValue);

    /// <summary>
    /// key marks this field as the primary or foreign key used to link parent and child records.
    /// </summary>
    IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue, DataKeyField key);
}
