/*
 * Wraps an optional struct value for XML. A separate HasValue flag lets an absent element read
 * back as empty instead of as the type's default. The generic class reads and writes itself
 * through IXmlSerializable. The static ValueDto class builds wrappers, and the extensions read
 * single wrappers and arrays while tolerating null.
 */
using OblaRo.Extensions;

namespace OblaRo.Dto;

[Serializable]
public class ValueDto<T> : System.Xml.Serialization.IXmlSerializable where T : struct
{
    private T? _value;

    public ValueDto()
    {
        HasValue = false;
    }

    public ValueDto(T value)
    {
        _value = value;
        HasValue = true;
    }

    public override int GetHashCode()
    {
        // Empty wrappers hash to 0, in line with Equals, which treats every empty wrapper as
        // equal.
        if (HasValue)
            return _value.GetHashCode();

        return 0;
    }

    public override string? ToString()
    {
        if (HasValue)
            return _value.ToString();

        return "";
    }

    public System.Xml.Schema.XmlSchema GetSchema() => null;

    public void ReadXml(System.Xml.XmlReader reader)
    {
        // If the reader yields no value of type T, the wrapper is reset to empty rather than
        // keeping an earlier value.
        if (reader.TryReadValue(out T value))
        {
            HasValue = true;
            _value = value;
            return;
        }

        HasValue = false;
        _value = null;
    }

    public void WriteXml(System.Xml.XmlWriter writer)
    {
        // An empty wrapper writes no content at all.
        if (HasValue)
            writer.Write(Value);
    }

    public static bool Equals(ValueDto<T> x, ValueDto<T> y)
    {
        // An empty wrapper counts as null, so Equals(empty, null) and Equals(empty, empty) are
        // true and Equals(empty, 5) is false.
        if (x?.HasValue == false)
            x = null;

        if (y?.HasValue == false)
            y = null;

        if (x is null && y is null)
            return true;

        if (x is null || y is null)
            return false;

        return EqualityComparer<T>.Default.Equals(x.Value, y.Value);
    }

    /// <summary>
    /// These compare a nullable value with a wrapper by wrapping the value first. No operator takes
    /// two wrappers, so == between two ValueDto&lt;T&gt; instances is reference equality.
    /// </summary>
    public static bool operator ==(T? x, ValueDto<T> y) => ValueDto<T>.Equals(Dto.Create(x), y);
    public static bool operator !=(T? x, ValueDto<T> y) => !ValueDto<T>.Equals(Dto.Create(x), y);

    public static bool operator ==(ValueDto<T> x, T? y) => ValueDto<T>.Equals(x, Dto.Create(y));
    public static bool operator !=(ValueDto<T> x, T? y) => !ValueDto<T>.Equals(x, Dto.Create(y));

    public bool IsNull => !HasValue;

    /// <summary>
    /// Gets a value indicating whether there is a value.
    /// </summary>
    public bool HasValue
    {
        get; private set;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public T Value
    {
        get
        {
            // Reading Value on an empty wrapper passes an InvalidOperationException to
            // Guard.Throw; TryGetValue avoids this path.
            if (!HasValue || !_value.HasValue)
                Guard.Throw(new System.InvalidOperationException());

            return _value.Value;
        }
    }
}

public static class ValueDto
{
    public static ValueDto<bool> Create(bool value, bool returnNullIfFalse = false)
    {
        // With returnNullIfFalse set, false yields null so the flag is left out. Create(false,
        // true) is null, while Create(false) wraps false.
        if (!returnNullIfFalse || value == true)
            return new ValueDto<bool>(value);

        return null;
    }

    public static ValueDto<T> Create<T>(T value) where T : struct => new ValueDto<T>(value);

    // For some reason, the compiler can't determine whether to
    // use the non-nullable value type version, or the conversion
    // from value type to reference type.
    //
    public static ValueDto<T> Create<T>(T? value) where T : struct
    {
        // A null nullable gives a null wrapper rather than an empty one; TryGetValue reads both as
        // absent.
        if (value == null)
            return null;

        return new ValueDto<T>(value.Value);
    }
}

public static class ValueDtoExtensions
{
    public static bool TryGetValue<T>(this ValueDto<T> dto, out T value) where T : struct
    {
        // This works on a null reference because it is an extension method. Both null and empty
        // give default(T) and false.
        if (dto == null || dto.HasValue == false)
        {
            value = default;
            return false;
        }

        value = dto.Value;
        return true;
    }

    public static bool TryGetValues<T>(this ValueDto<T>[] items, out global::OblaRo.Collections.IReadOnlyArray<T> values) where T : struct
    {
        values = global::OblaRo.Collections.ReadOnlyArray<T>.Empty;

        // A null array returns false and an empty array returns true, both with the empty result.
        if (items == null)
            return false;

        if (items.Length == 0)
            return true;

        List<T> temp = new(items.Length);
        foreach (var item in items)
        {
            // Null or empty items are skipped. For example, [5, empty, 7] yields {5, 7} and true,
            // while [empty] yields an empty list and false.
            if (item.TryGetValue(out var value))
            {
                temp.Add(value);
            }
        }

        values = global::OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray(temp);
        return values.Count > 0;
    }
}
