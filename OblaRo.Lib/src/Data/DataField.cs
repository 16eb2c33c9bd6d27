/*
 * Describes one serializable field of a record type through getter and setter delegates, so values
 * can be read, written and copied without knowing the concrete record. The generic DataField
 * checks the owner's type on each untyped call, then forwards to the typed GetValue and SetValue.
 * The abstract base exposes the value type and those untyped operations for code that holds fields
 * of mixed types. Fields without a setter still accept collections by refilling the list their
 * getter returns.
 */
using System;
using System.Collections;

namespace OblaRo.Data;

public class DataField<TOwner, TValue> : DataField, IValueProvider<TOwner, TValue>
    where TOwner : ISerializable
{
    private readonly Func<TOwner, TValue>? _getter;
    private readonly Action<TOwner, TValue>? _setter;

    public DataField(int index, string name, Func<TOwner, TValue>? getter) : this(index, name, getter, null)
    {
    }

    /// <summary>
    /// Key marks the field as a primary or parent foreign key; a null setter makes the field
    /// read-only.
    /// </summary>
    public DataField(int index, string name, Func<TOwner, TValue>? getter, Action<TOwner, TValue>? setter, DataKeyField key = DataKeyField.None) : base(typeof(TValue), index, name, key)
	{
        _getter = getter;
        _setter = setter;
    }

    public override bool CanSetValue => _setter != null;

    /// <summary>
    /// The value the field stands for when a source holds none, as registered.
    /// </summary>
    public TValue? DefaultValue { get; init; }

    public override object? GetValue(ISerializable owner)
    {
        if (owner is not TOwner record) {
            throw new ArgumentException("Invalid data type.");
        }
        return GetValue(record);
    }

    /// <summary>
    /// Null becomes default(TValue). Any other value must pass TryConvertValue, or the call throws
    /// ArgumentException.
    /// </summary>
    public override void SetValue(ISerializable owner, object? value)
    {
        if (owner is not TOwner record) {
            throw new ArgumentException("Invalid data type.");
        }
        if (value == null) {
            SetValue(record, default!);
        }
        else if (TryConvertValue(value, out var t)) {
            SetValue(record, t!);
        }
        else {
            throw new ArgumentException("Invalid value type.");
        }
    }

    TValue IValueProvider<TValue>.GetValue(object? owner)
    {
        if (owner is not TOwner record) {
            throw new ArgumentException("Invalid data type.");
        }
        return GetValue(record);
    }

    void IValueProvider<TValue>.SetValue(object owner, TValue value)
    {
        if (owner is not TOwner record) {
            throw new ArgumentException("Invalid data type.");
        }
        SetValue(record, value);
    }

    /// <summary>
    /// Accepts a value already of type TValue. When TValue is an enum, it also accepts a boxed int
    /// and unboxes it straight into the enum.
    /// </summary>
    private static bool TryConvertValue(object value, out TValue? t)
    {
        if (value is TValue t1) {
            t = t1;
            return true;
        } 
        if (value is int && typeof(TValue).IsEnum) {
            t = (TValue)value;
            return true;
        }
        t = default;
        return false;
    }

    /// <summary>
    /// The source must be of the owner type, while a destination of another type is silently
    /// skipped. With a setter, the value is assigned, cloned first on a deep copy. Without a
    /// setter, it is copied into the destination's existing value, either through ICanCopyTo or by
    /// clearing and refilling a writable IList, with each item cloned on a deep copy.
    /// </summary>
    public override void CopyValue(ISerializable source, ISerializable destination, bool deepCopy = false)
    {
	    if (source is not TOwner sourceRecord) {
		    throw new ArgumentException("Field owner must be of same type as source.", nameof(source));
	    }
        if (destination is not TOwner destinationRecord) {
            return; // Destination doesn't contain this field.
        }

        var value = GetValue(sourceRecord);
        if (CanSetValue) {
            if (deepCopy &&
                TryClone(value, true, out var clone) &&
                clone is TValue tClone) {
                value = tClone;
            }
            SetValue(destination, value);
            return;
        }

        var destinationValue = GetValue(destinationRecord);

        if (value is ICanCopyTo<TValue> copyTo) {
            copyTo.CopyTo(destinationValue, deepCopy);
            return;
        }
        if (value is IEnumerable enumerable) {
            if (destinationValue is IList list && !list.IsReadOnly) {
                list.Clear();
                foreach (var item in enumerable) {
                    var item2 = item;
                    if (deepCopy &&
                        TryClone(item2, true, out var clone)) {
                        item2 = clone;
                    }

                    list.Add(item2);
                }

                return;
            }
        }
        throw new ArgumentException("Cannot copy values.");
    }

    public TValue GetValue(TOwner record)
    {
        return _getter!(record);
    }

    /// <summary>
    /// A field with no setter can still take a collection: the list returned by its getter is
    /// cleared and refilled when it is writable. In every other case the call throws
    /// InvalidOperationException.
    /// </summary>
    public void SetValue(TOwner record, TValue value)
    {
        if (!CanSetValue) {
            if (value is IEnumerable enumerable) {
                if (GetValue(record) is IList list && !list.IsReadOnly) {
                    list.Clear();
                    foreach (var item in enumerable) {
                        list.Add(item);
                    }
                    return;
                }
            }
            throw new InvalidOperationException("No setter exists for field: " + Name);
        }
        _setter!(record, value);
    }

    /// <summary>
    /// Returns false for null and for reference types that are not ICanClone, so the caller keeps
    /// the original reference.
    /// </summary>
    private static bool TryClone(object? value, bool deepCopy, out object? clone)
    {
        clone = null;
        if (value == null) {
            return false;
        }
        if (value is ICanClone c) {
            clone = c.Clone(deepCopy);
            return true;    
        }
        if (value.GetType().IsValueType) {
            clone = value; // Copy by value type (entire value).
            return true;
        }
        return false;
    }
}

/// <summary>
/// This is the non-generic sibling to the DataField&lt;TOwner, TValue&gt; class.
/// DataField&lt;TOwner, TValue&gt; is sometimes too specific of a generic type to work with.
/// </summary>
public abstract class DataField : DataFieldInfo
{
    /// <summary>
    /// The field's value type, which is TValue in the generic subclass.
    /// </summary>
    public Type Type { get; }

    protected DataField(Type type, int index, string name, DataKeyField key = DataKeyField.None) : base(index, name, key)
	{
        Type = type;
	}

    public abstract bool CanSetValue { get; }

    public abstract void CopyValue(ISerializable source, ISerializable destination, bool deepCopy = false);
    public abstract object? GetValue(ISerializable owner);
    public abstract void SetValue(ISerializable owner, object? value);
}
