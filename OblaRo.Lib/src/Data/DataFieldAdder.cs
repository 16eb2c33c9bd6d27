/*
 * Builds DataField entries into a field list and gives each the list's current count as its index,
 * so indexes follow the order of the calls; every method returns the adder so calls can be
 * chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace OblaRo.Data;

/// <summary>
/// Adds typed fields of <typeparamref name="TOwner"/> to a field list, each at the next index.
/// </summary>
public class DataFieldAdder<TOwner> : IDataFieldAdder<TOwner> where TOwner : ISerializable
{
    private readonly DataFieldList _fields;

    public DataFieldAdder(DataFieldList fields)
    {
        _fields = fields;
    }

    public IDataFieldAdder<TOwner> AddListField<TValue>(string name, Func<TOwner, TValue> getter) where TValue : IEnumerable<ISerializable>, IList
        => Add(new DataField<TOwner, TValue>(_fields.Count, name, getter));

    public IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getter) where TValue : ISerializable
        => Add(new DataField<TOwner, TValue>(_fields.Count, name, getter));

    public IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue)
        => Add(new DataField<TOwner, TValue>(_fields.Count, name, getValue, setValue));

    public IDataFieldAdder<TOwner> Add<TValue>(Expression<Func<TOwner, TValue>> getValue, Action<TOwner, TValue> setValue)
    {
        // The body must be a plain member access such as o => o.Name, and that member's name
        // becomes the field name; a call such as o => o.Name.Trim() is not a MemberExpression, so
        // the cast throws.
        var name = ((MemberExpression)getValue.Body).Member.Name;
        // Compile turns the expression into the getter delegate once, when the field is added.
        return Add(new DataField<TOwner, TValue>(_fields.Count, name, getValue.Compile(), setValue));
    }

    public IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue, TValue defaultValue)
        => Add(new DataField<TOwner, TValue>(_fields.Count, name, getValue, setValue) { DefaultValue = defaultValue });

    public IDataFieldAdder<TOwner> Add<TValue>(string name, Func<TOwner, TValue> getValue, Action<TOwner, TValue> setValue, DataKeyField key)
        => Add(new DataField<TOwner, TValue>(_fields.Count, name, getValue, setValue, key));

    /// <summary>
    /// With three fields already in the list, the next field is built with index 3 and is then
    /// added here.
    /// </summary>
    private IDataFieldAdder<TOwner> Add(DataField field)
    {
        _fields.Add(field);
        return this;
    }
}
