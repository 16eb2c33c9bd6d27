namespace OblaRo.Data;

/// <summary>
/// Reads and writes one named value of an owner object, such as a field of a record.
/// </summary>
public interface IValueProvider<TValue>
{
    string? Name { get; }

    TValue GetValue(object owner);

    void SetValue(object owner, TValue value);
}

/// <summary>
/// Reads and writes one named value of an owner of type <typeparamref name="TOwner"/>.
/// </summary>
public interface IValueProvider<TOwner, TValue> : IValueProvider<TValue>
{
    TValue GetValue(TOwner owner);

    void SetValue(TOwner owner, TValue value);
}
