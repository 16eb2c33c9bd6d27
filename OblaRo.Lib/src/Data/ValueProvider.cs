namespace OblaRo.Data;

/// <summary>
/// Shortcut for providers whose owner is typed as object.
/// </summary>
public class ValueProvider<TValue> : ValueProvider<object, TValue>
{
    public ValueProvider(Func<object, TValue> getter, Action<object, TValue> setter, string? name = null)
        : base(getter, setter, name)
    {
    }
}

/// <summary>
/// A generic standalone field value provider.
/// </summary>
public class ValueProvider<TOwner, TValue> : IValueProvider<TOwner, TValue>
{
    private readonly Func<TOwner, TValue> _getter;
    private readonly Action<TOwner, TValue> _setter;

    /// <summary>
    /// Initializes a new instance of the ValueProvider class
    /// </summary>
    public ValueProvider(Func<TOwner, TValue> getter, Action<TOwner, TValue> setter, string? name = default)
    {
        _getter = getter;
        _setter = setter;
        Name = name;
    }

    /// <summary>
    /// Gets the field name
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Gets the value of the given owner's field.
    /// </summary>
    public TValue GetValue(TOwner owner)
    {
        return _getter(owner);
    }

    /// <summary>
    /// Sets the value of the given owner's field.
    /// </summary>
    public void SetValue(TOwner owner, TValue value)
    {
        _setter(owner, value);
    }

    /// <summary>
    /// Gets the value of the field
    /// </summary>
    TValue IValueProvider<TValue>.GetValue(object owner)
    {
        // The non-generic interface path checks the owner's type and throws ArgumentException on a
        // mismatch.
        if (owner is TOwner owner2)
        {
            return GetValue(owner2);
        }

        throw new ArgumentException("Invalid data type.");
    }

    /// <summary>
    /// Sets the value of the field
    /// </summary>
    void IValueProvider<TValue>.SetValue(object owner, TValue value)
    {
        if (owner is TOwner owner2)
        {
            SetValue(owner2, value);
            return;
        }

        throw new ArgumentException("Invalid data type.");
    }
}
