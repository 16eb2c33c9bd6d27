/*
 * Converts DataValue trees to and from JSON using System.Text.Json. Write walks a value
 * recursively, mapping strings, booleans, numbers, objects and arrays to JSON, and writes empty or
 * unmatched values as null. An object whose type is not Unknown carries an '@Type' property. Read
 * reverses this from a parsed JsonDocument, turning '@Type' back into the object's type and
 * subtype and every other property into a named value.
 */
using OblaRo.Data;
using System.Text.Json;

namespace OblaRo.IO.Formats
{
    public class JsonSerializer : Serializer
    {
        public override void Serialize(DataValue source, Stream destination)
        {
            // Disposing the writer flushes it; the destination stream is not owned by the writer
            // and stays open.
            using var writer = new Utf8JsonWriter(destination);
            Write(source, writer);
        }

        public override DataValue Deserialize(Stream source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));

            // Malformed JSON makes Parse throw a JsonException.
            var jd = JsonDocument.Parse(source);
            return Read(jd.RootElement);
        }

        public override DataValue Deserialize(string source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));

            var jd = JsonDocument.Parse(source);
            return Read(jd.RootElement);
        }

        private static void Write(DataValue value, Utf8JsonWriter writer)
        {
            if (value.IsEmpty)
            {
                writer.WriteNullValue();
                return;
            }

            switch (value.Type)
            {
                // Each case also requires its typed getter to succeed. A mismatch between Type and
                // content falls to the default case and writes null.
                case DataValueType.String when value.TryGetString(out var v):
                    writer.WriteStringValue(v);
                    break;
                case DataValueType.Boolean when value.TryGetBoolean(out var v):
                    writer.WriteBooleanValue(v);
                    break;
                case DataValueType.Number when value.TryGetDouble(out var v):
                    writer.WriteNumberValue(v);
                    break;
                case DataValueType.Object when value.TryGetObject(out var d):
                    writer.WriteStartObject();
                    // Example: type X with subtype 'Y' writes "@Type": "X.Y"; a blank subtype
                    // writes just "X".
                    if (d.Type != DataObjectType.Unknown)
                    {
                        var type = d.Type.ToString();
                        if (!string.IsNullOrWhiteSpace(d.SubType))
                        {
                            type += "." + d.SubType;
                        }

                        writer.WriteString("@Type", type);
                    }

                    // Entries are written in the order Values enumerates them, with keys written
                    // as-is.
                    foreach (var kv in d.Values)
                    {
                        writer.WritePropertyName(kv.Key);
                        Write(kv.Value, writer);
                    }

                    writer.WriteEndObject();
                    break;
                case DataValueType.Array when value.TryGetArray(out var a):
                    writer.WriteStartArray();
                    foreach (var item in a)
                    {
                        Write(item, writer);
                    }

                    writer.WriteEndArray();
                    break;
                default:
                    writer.WriteNullValue();
                    break;
            }
        }

        private static DataValue Read(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        var d = new DataObject();
                        foreach (var p in el.EnumerateObject())
                        {
                            if (p.Name == "@Type")
                            {
                                var typeStr = p.Value.GetString()!;
                                string? subType = null;

                                // Splits at the first dot: 'A.B.C' gives type 'A' and subtype
                                // 'B.C'. With no dot, or a dot at index 0, the whole string is
                                // treated as the type.
                                var dot = typeStr.IndexOf('.');
                                if (dot > 0)
                                {
                                    subType = typeStr.Substring(dot + 1);
                                    typeStr = typeStr.Substring(0, dot);
                                }

                                // Note: this should not normally be in the file, since the caller can specify the type to load
                                if (Enum.TryParse<DataObjectType>(typeStr, out var type))
                                {
                                    // Reached only when the name parses as a DataObjectType, and
                                    // Enum.TryParse also accepts numeric text. Otherwise the
                                    // marker is dropped and the object keeps its defaults.
                                    d.Type = type;
                                    d.SubType = subType;
                                }
                            }
                            else
                            {
                                // Every property other than the marker is read recursively and
                                // stored under its own name.
                                d.Set(p.Name, Read(p.Value));
                            }
                        }
                        
                        return new DataValue(d);
                    }

                case JsonValueKind.Array:
                    {
                        var list = new List<DataValue>();
                        foreach (var item in el.EnumerateArray())
                        {
                            list.Add(Read(item));
                        }

                        return new DataValue([.. list]);
                    }

                case JsonValueKind.String:
                    return new DataValue(el.GetString());

                case JsonValueKind.Number:
                    // Every number is read as a double, matching Write, so integers beyond 2^53
                    // lose precision.
                    return new DataValue(el.GetDouble());

                case JsonValueKind.True:
                    return new DataValue(true);
                case JsonValueKind.False:
                    return new DataValue(false);

                // JSON null maps to DataValue.Empty, which Write turns back into null.
                default: // Null, Undefined
                    return DataValue.Empty;
            }
        }
    }
}
