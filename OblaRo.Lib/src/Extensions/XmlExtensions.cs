using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Extensions
{
  public static class XmlExtensions
  {
    public static TValue Deserialize<TValue>(this XmlReader reader)
    {
      // A new serializer is built on every call.
      var serializer = new XmlSerializer(typeof(TValue));
      // A null or wrongly typed result yields the default of TValue instead of throwing.
      if (!(serializer.Deserialize(reader) is TValue dto))
      {
        return default;
      }

      return dto;
    }

    public static void Serialize<TValue>(this XmlWriter writer, TValue value)
    {
      var serializer = new XmlSerializer(typeof(TValue));
      serializer.Serialize(writer, value);
    }

    private static void Log(string message)
    {
      OblaRo.Log.DebugOut(message);
    }

    #region Primitive Values

    private delegate bool TryParseDelegate<TValue>(string input, out TValue value);

    private delegate bool TryParseNumericDelegate<TValue>(
      string input,
      NumberStyles s,
      IFormatProvider f,
      out TValue value);

    /// <summary>
    /// Reads the text of the current element, then moves past its end. An empty element, or text
    /// that does not parse as a <typeparamref name="TValue"/>, gives false.
    /// </summary>
    public static bool TryReadValue<TValue>(this XmlReader reader, out TValue value) where TValue : struct
    {
      var text = reader.ReadElementContentAsString();
      if (string.IsNullOrWhiteSpace(text))
      {
        value = default;
        return false;
      }

      if (TryParse(text.Trim(), out value))
        return true;

      Log($"Unable to read '{text}' as {typeof(TValue).Name}.");
      return false;
    }

    /// <summary>
    /// Reads the text of the current element as a string and moves past its end.
    /// </summary>
    public static bool TryReadObject(this XmlReader reader, out string value)
    {
      value = reader.ReadElementContentAsString();
      return true;
    }

    /// <summary>
    /// A string is the text of the current element, read to its end. Any other value is the
    /// element the reader is on (or comes to), read as a <typeparamref name="TValue"/>; the reader
    /// is then left on that element's end tag, for the caller to read.
    /// </summary>
    public static bool TryRead<TValue>(this XmlReader reader, out TValue value) where TValue : class
    {
      if (typeof(TValue) == typeof(string))
      {
        value = (TValue)(object)reader.ReadElementContentAsString();
        return true;
      }

      value = null!;
      if (reader.MoveToContent() != XmlNodeType.Element)
        return false;

      var serializer = GetSerializer(typeof(TValue), reader.LocalName);
      using (var element = reader.ReadSubtree())
      {
        element.MoveToContent();
        value = serializer.Deserialize(element) as TValue;
      }

      return value != null;
    }

    /// <summary>
    /// Writes the value as the text of the current element, numbers and dates in the invariant
    /// culture. An object is written as an element of its own, always with an end tag, as
    /// <see cref="TryRead{TValue}"/> expects; null writes nothing.
    /// </summary>
    public static void Write<TValue>(this XmlWriter writer, TValue value)
    {
      switch (value)
      {
        case null:
          return;
        case string text:
          writer.WriteString(text);
          return;
        case bool flag:
          writer.WriteString(XmlConvert.ToString(flag));
          return;
        case Enum e:
          writer.WriteString(e.ToString());
          return;
        case DateTime time:
          writer.WriteString(time.ToString("o", CultureInfo.InvariantCulture));
          return;
        case TimeSpan span:
          writer.WriteString(span.ToString("c", CultureInfo.InvariantCulture));
          return;
        case IFormattable formattable when value is ValueType:
          writer.WriteString(formattable.ToString(null, CultureInfo.InvariantCulture));
          return;
        case ValueType:
          writer.WriteString(value.ToString());
          return;
      }

      var document = new XmlDocument();
      using (var documentWriter = document.CreateNavigator()!.AppendChild())
      {
        GetSerializer(value.GetType(), null).Serialize(documentWriter, value, NoNamespaces);
      }

      foreach (var element in document.SelectNodes("//*")!.OfType<XmlElement>())
      {
        element.IsEmpty = false;
      }

      document.DocumentElement!.WriteTo(writer);
    }

    private static readonly XmlSerializerNamespaces NoNamespaces = new(new[] { XmlQualifiedName.Empty });

    private static readonly ConcurrentDictionary<(Type, string?), XmlSerializer> Serializers = new();

    /// <summary>
    /// One serializer per type and element name is built and kept: the framework keeps none of
    /// those it builds for a given root name.
    /// </summary>
    private static XmlSerializer GetSerializer(Type type, string? rootName)
      => Serializers.GetOrAdd((type, rootName), k => k.Item2 == null
        ? new XmlSerializer(k.Item1)
        : new XmlSerializer(k.Item1, new XmlRootAttribute(k.Item2)));

    private static bool TryParse<TValue>(string text, out TValue value) where TValue : struct
    {
      var type = typeof(TValue);
      object? result = null;

      if (type.IsEnum)
      {
        try
        {
          result = Enum.Parse(type, text, true);
        }
        catch (ArgumentException)
        {
        }
      }
      else if (type == typeof(bool))
      {
        if (TryParseWith<bool>(text, bool.TryParse, out var flag)) result = flag;
        else if (text.Equals("yes", StringComparison.OrdinalIgnoreCase)) result = true;
        else if (text.Equals("no", StringComparison.OrdinalIgnoreCase)) result = false;
      }
      else if (type == typeof(int) && TryParseNumeric<int>(text, int.TryParse, NumberStyles.Integer, out var int32)) result = int32;
      else if (type == typeof(long) && TryParseNumeric<long>(text, long.TryParse, NumberStyles.Integer, out var int64)) result = int64;
      else if (type == typeof(float) && TryParseNumeric<float>(text, float.TryParse, NumberStyles.Float, out var single)) result = single;
      else if (type == typeof(double) && TryParseNumeric<double>(text, double.TryParse, NumberStyles.Float, out var dbl)) result = dbl;
      else if (type == typeof(decimal) && TryParseNumeric<decimal>(text, decimal.TryParse, NumberStyles.Number, out var dec)) result = dec;
      else if (type == typeof(DateTime) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)) result = time;
      else if (type == typeof(TimeSpan) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span)) result = span;
      else if (type == typeof(Guid) && TryParseWith<Guid>(text, Guid.TryParse, out var guid)) result = guid;
      else if (type.GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static, null,
                 new[] { typeof(string), type.MakeByRefType() }, null) is { } method
               && TryParseWith(text, (TryParseDelegate<TValue>)Delegate.CreateDelegate(typeof(TryParseDelegate<TValue>), method), out var parsed))
      {
        // The type's own parser reads what its ToString wrote, e.g. a colour's hex form.
        result = parsed;
      }

      value = result is TValue typed ? typed : default;
      return result is TValue;
    }

    private static bool TryParseWith<TValue>(string text, TryParseDelegate<TValue> parse, out TValue value) => parse(text, out value);

    private static bool TryParseNumeric<TValue>(string text, TryParseNumericDelegate<TValue> parse, NumberStyles styles, out TValue value)
      => parse(text, styles, CultureInfo.InvariantCulture, out value);

    #endregion
  }
}
