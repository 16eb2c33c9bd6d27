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

    #endregion
  }
}
