using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Dto;

/// <summary>
/// Contains the serializable state of an <see cref="Option{TValue}"/>.
/// </summary>
[Serializable]
public class ValueOptionDto<TValue> : DataTransferObject,
    IXmlSerializable
    where TValue : struct
{
    /// <summary>
    /// Initializes a new instance of <see cref="ValueOptionDto{TValue}"/>
    /// </summary>
    public ValueOptionDto()
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ValueOptionDto{TValue}"/>
    /// </summary>
    public ValueOptionDto(TValue val)
        : this(null, val)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ValueOptionDto{TValue}"/>
    /// </summary>
    public ValueOptionDto(string? name, TValue val)
    {
        Name = name;
        Value = Dto.Create(val);
    }

    /// <inheritdoc />
    public XmlSchema? GetSchema()
    {
        return null;
    }

    /// <inheritdoc />
    public void ReadXml(XmlReader reader)
    {
        Name = reader.GetAttribute(nameof(Name));

        // Captured before reading moves the reader, so the outer end tag can be recognised after
        // the child element is consumed.
        var parentName = reader.Name;

        // The value is wrapped in its own child element only when TValue is itself a
        // DataTransferObject; plain values are read straight from the option element's content.
        var hasChildElement = typeof(DataTransferObject).IsAssignableFrom(typeof(TValue));
        if (hasChildElement) {
            reader.ReadStartElement();
        }

        // If the value cannot be read, Value keeps whatever it held before, which is null for a
        // default-constructed instance.
        if (reader.TryReadValue<TValue>(out var v)) {
            Value = Dto.Create(v);
        }

        if (hasChildElement) {
            reader.ReadEndElement();

            // Skips formatting whitespace between the child's end tag and the parent's end tag, so
            // the name check below sees the next real node.
            while (reader.NodeType == XmlNodeType.Whitespace) {
                reader.Read();
            }

            // The parent end tag is consumed only if it is next; any other node is left in place
            // for the caller.
            if (reader.Name == parentName) {
                reader.ReadEndElement();
            }
        }
    }

    /// <inheritdoc />
    public void WriteXml(XmlWriter writer)
    {
        // Blank or whitespace names are omitted, so after a round trip they come back as null
        // rather than empty.
        if (!string.IsNullOrWhiteSpace(Name)) {
            writer.WriteAttributeString(nameof(Name), Name);
        }

        // A null Value writes nothing, leaving an element with at most a Name attribute.
        Value?.WriteXml(writer);
    }

    /// <summary>
    /// Gets or sets the name of the option.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the value of the option.
    /// </summary>
    public ValueDto<TValue>? Value { get; set; }
}

/// <summary>
/// Factory methods for <see cref="ValueOptionDto{TValue}"/>.
/// </summary>
public static partial class ValueOptionDto
{
    /// <summary>
    /// Creates a new <see cref="ValueOptionDto{TValue}"/> from an <see cref="Option{TValue}"/>.
    /// </summary>
    public static ValueOptionDto<TValue> Create<TValue>(Option<TValue> option)
        where TValue : struct
    {
        return Create(option.Name, option.Value);
    }

    /// <summary>
    /// Creates a new <see cref="ValueOptionDto{TValue}"/> from a <typeparamref name="TValue"/>.
    /// </summary>
    public static ValueOptionDto<TValue> Create<TValue>(TValue val)
        where TValue : struct
    {
        return new ValueOptionDto<TValue>(val);
    }

    /// <summary>
    /// Creates a new <see cref="ValueOptionDto{TValue}"/>
    /// from a name and a <typeparamref name="TValue"/>.
    /// </summary>
    public static ValueOptionDto<TValue> Create<TValue>(string? name, TValue val)
        where TValue : struct
    {
        return new ValueOptionDto<TValue>(name, val);
    }

    /// <summary>
    /// Creates a new <see cref="ValueOptionDto{TValue}"/>
    /// foreach <typeparamref name="TValue"/> in <paramref name="values"/>.
    /// </summary>
    public static ValueOptionDto<TValue>[] CreateEach<TValue>(IReadOnlyArray<TValue>? values)
        where TValue : struct
    {
        // A null source yields an empty array, never null.
        return values?.SelectToArray(Create) ?? [];
    }

    /// <summary>
    /// Creates a new <see cref="ValueOptionDto{TValue}"/>
    /// foreach <typeparamref name="TValue"/> in <paramref name="options"/>.
    /// </summary>
    public static ValueOptionDto<TValue>[] CreateEach<TValue>(Options<TValue>? options)
        where TValue : struct
    {
        return options?.GetOptions().SelectToArray(c => Create(c.Name, c.Value)) ?? [];
    }

    /// <summary>
    /// Tries to create new <typeparamref name="TValue"/> instances for each <see cref="ValueDto{T}"/> in <paramref name="options"/>.
    /// </summary>
    public static bool TryGetValues<TValue>(
        this ValueOptionDto<TValue>[]? options,
        out IReadOnlyArray<TValue> values,
        bool distinct)
        where TValue : struct
    {
        if (options is null) {
            values = ReadOnlyArray<TValue>.Empty;
            return false;
        }

        var optionList = new List<TValue>();

        foreach (var opt in options) {
            // Null entries and entries whose value cannot be read are skipped silently.
            if (opt is not null && opt.Value.TryGetValue(out var val)) {
                optionList.Add(val);
            }
        }

        if (distinct) {
            optionList.Dedupe();
        }

        values = optionList.AsReadOnlyArray();

        // Returns false both for a null array and when no entry gave a value, but values is never
        // null.
        return values.Count > 0;
    }

    /// <summary>
    /// Tries to create a new <see cref="Option{TValue}"/> with the stored name and value; false
    /// when no value is stored.
    /// </summary>
    public static bool TryCreate<TValue>(
        this ValueOptionDto<TValue> option,
        out Option<TValue> instance,
        Action<TValue>? valueSetter = null,
        Func<TValue, bool>? isSelectedGetter = null)
        where TValue : struct
    {
        if (option.Value is not null && option.Value.TryGetValue(out var value)) {
            instance = new Option<TValue>(option.Name, value, valueSetter, isSelectedGetter);
            return true;
        }

        instance = null!;
        return false;
    }

    /// <summary>
    /// Tries to create new <see cref="Option{TValue}"/> instances
    /// wrapping a <typeparamref name="TValue"/> from <paramref name="options"/>.
    /// </summary>
    public static bool TryCreateEach<TValue>(
        this ValueOptionDto<TValue>[]? options,
        out IReadOnlyArray<Option<TValue>> instances,
        Action<TValue>? valueSetter = null,
        Func<TValue, bool>? isSelectedGetter = null)
        where TValue : struct
    {
        if (options is null) {
            instances = ReadOnlyArray<Option<TValue>>.Empty;
            return false;
        }

        var optionList = new List<Option<TValue>>();

        foreach (var opt in options) {
            // opt is not null-checked here, unlike in TryGetValues.
            if (opt.TryCreate(out var o, valueSetter, isSelectedGetter)) {
                optionList.Add(o);
            }
        }

        // An array in which no option could be created counts as failure, the same as a null
        // array.
        if (optionList.Count == 0) {
            instances = ReadOnlyArray<Option<TValue>>.Empty;
            return false;
        }

        instances = optionList.AsReadOnlyArray();
        return true;
    }

    /// <summary>
    /// Tries to create new <see cref="Option{TValue}"/> instances
    /// wrapping a <typeparamref name="TValue"/> from <paramref name="options"/>.
    /// </summary>
    public static bool TryCreateEach<TValue>(
        this ValueOptionDto<TValue>[]? options,
        out IReadOnlyArray<Option<TValue>> instances,
        Action<TValue?>? valueSetter = null,
        Func<TValue?, bool>? isSelectedGetter = null)
        where TValue : struct
    {
        // Adapts nullable-typed callbacks to the non-nullable overload; each value is boxed into
        // TValue? before the caller's delegate sees it.
        return options.TryCreateEach(
            out instances,
            valueSetter is null ? null : new Action<TValue>(v => valueSetter(v)),
            isSelectedGetter is null ? null : new Func<TValue, bool>(v => isSelectedGetter(v)));
    }
}
