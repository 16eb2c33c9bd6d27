using System;
using System.Globalization;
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
    /// Reads the text of the current element and moves past it. An empty element (no text) gives
    /// false.
    /// </summary>
    public static bool TryRead(this XmlReader reader, out string? value)
    {
      if (reader.IsEmptyElement)
      {
        reader.Read();
        value = null;
        return false;
      }

      value = reader.ReadElementContentAsString();
      return true;
    }

    /// <summary>
    /// Reads the text of the current element as a <typeparamref name="TValue"/> (a number, bool,
    /// enum, date, time span or GUID, written with the invariant culture) and moves past it; false
    /// when the element is empty or its text is not such a value.
    /// </summary>
    public static bool TryReadValue<TValue>(this XmlReader reader, out TValue value) where TValue : struct
    {
      value = default;
      if (!reader.TryRead(out var text) || string.IsNullOrWhiteSpace(text))
      {
        return false;
      }

      if (TryParse(text!.Trim(), out value))
      {
        return true;
      }

      Log($"Could not read '{text}' as {typeof(TValue).Name}.");
      return false;
    }

    /// <summary>
    /// Writes the value as the text of the current element, with the invariant culture, in the form
    /// <see cref="TryReadValue{TValue}"/> reads.
    /// </summary>
    public static void Write<TValue>(this XmlWriter writer, TValue value)
    {
      var text = value switch
      {
        DateTime dateTime => dateTime.ToString("o", CultureInfo.InvariantCulture),
        TimeSpan timeSpan => timeSpan.ToString("c", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString()
      };

      writer.WriteString(text);
    }

    private static bool TryParse<TValue>(string text, out TValue value) where TValue : struct
    {
      var type = typeof(TValue);
      if (type.IsEnum)
      {
        return Enum.TryParse(text, true, out value);
      }

      object? result = null;
      var parsed = type == typeof(bool) ? TryParse<bool>(text, bool.TryParse, out result)
        : type == typeof(int) ? TryParse<int>(text, int.TryParse, NumberStyles.Integer, out result)
        : type == typeof(long) ? TryParse<long>(text, long.TryParse, NumberStyles.Integer, out result)
        : type == typeof(float) ? TryParse<float>(text, float.TryParse, NumberStyles.Float, out result)
        : type == typeof(double) ? TryParse<double>(text, double.TryParse, NumberStyles.Float, out result)
        : type == typeof(decimal) ? TryParse<decimal>(text, decimal.TryParse, NumberStyles.Number, out result)
        : type == typeof(DateTime) ? TryParse<DateTime>(text, (string s, out DateTime d) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d), out result)
        : type == typeof(TimeSpan) ? TryParse<TimeSpan>(text, (string s, out TimeSpan t) => TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t), out result)
        : type == typeof(Guid) && TryParse<Guid>(text, Guid.TryParse, out result);

      value = parsed && result is TValue typed ? typed : default;
      return parsed;
    }

    private static bool TryParse<TValue>(string text, TryParseDelegate<TValue> parse, out object? result)
    {
      var ok = parse(text, out var value);
      result = value;
      return ok;
    }

    private static bool TryParse<TValue>(string text, TryParseNumericDelegate<TValue> parse, NumberStyles styles, out object? result)
    {
      var ok = parse(text, styles, CultureInfo.InvariantCulture, out var value);
      result = value;
      return ok;
    }

    #endregion
  }
}
