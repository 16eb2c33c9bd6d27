/*
 * Converts between the DataValue tree and XML. ToXml walks a value recursively and produces one
 * element per string, boolean, number, object or array. Deserialize walks an element back, turning
 * elements with children into objects and leaf elements into scalars parsed from their text.
 * Deserialize has no array case, so array items are read as object properties named after their
 * element.
 */
using OblaRo.Data;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace OblaRo.IO
{
    public class XmlSerializer : Serializer
    {
        public override void Serialize(DataValue source, Stream destination)
        {
            var root = Serialize(source);
            // UTF8Encoding(false) writes no byte-order mark, and CloseOutput keeps its default, so
            // the destination stream stays open after the writer is disposed. A null root,
            // produced by an empty top-level value, writes nothing.
            var writerSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(false)
            };

            using (var xmlWriter = XmlWriter.Create(destination, writerSettings))
            {
                root?.WriteTo(xmlWriter);
                xmlWriter.Flush();
            }
        }

        public override DataValue Deserialize(Stream stream)
        {
            using (var xmlReader = XmlReader.Create(stream))
            {
                return Deserialize(XElement.Load(xmlReader));
            }
        }

        public override DataValue Deserialize(string source)
        {
            return Deserialize(XElement.Parse(source));
        }

        public XElement Serialize(DataValue data)
        {
            return ToXml(GetRootName(), data);
        }

        // Recursive Function
        private static XElement ToXml(string name, DataValue value)
        {
            // Returning null drops the element, because XElement.Add ignores null. Empty values,
            // and values whose accessor fails, leave no trace in the parent.
            if (value.IsEmpty)
            {
                return null;
            }

            switch (value.Type)
            {
                case DataValueType.String:
                {
                    if (!value.TryGetString(out var s))   { return null; }
                    return new XElement(name) { Value = s };
                }

                case DataValueType.Boolean:
                {
                    if (!value.TryGetBoolean(out var b))  { return null; }
                    // bool.ToString gives "True" or "False".
                    return new XElement(name) { Value = b.ToString() };
                }

                case DataValueType.Number:
                {
                    if (!value.TryGetDouble(out var d))   { return null; }
                    // Up to six decimals with trailing zeros dropped, for example 2.50 becomes
                    // "2.5" and 1.0000001 becomes "1"; formatting uses the invariant culture.
                    return new XElement(name) { Value = d.ToString("0.######", CultureInfo.InvariantCulture) };
                }

                case DataValueType.Object:
                {
                    if (!value.TryGetObject(out var obj)) { return null; }

                    var result = new XElement(name);
                    // The Type attribute is written only for a known object type with a non-blank
                    // subtype; Deserialize reads it back into SubType.
                    if ((obj.Type != DataObjectType.Unknown) && (!string.IsNullOrWhiteSpace(obj.SubType)))
                    {
                        result.Add(new XAttribute("Type", obj.SubType));
                    }

                    foreach (var kvp in obj.Values)
                    {
                        var child = ToXml(kvp.Key, kvp.Value);
                        result.Add(child);
                    }

                    return result;
                }

                case DataValueType.Array:
                {
                    if (!value.TryGetArray(out var array)) { return null; }

                    var result = new XElement(name);
                    foreach (var element in array)
                    {
                        // Each item is named after its array element plus Item, so an element Tags
                        // holds TagsItem children.
                        var childName = name + "Item";
                        result.Add(ToXml(childName, element));
                    }

                    return result;
                }

                default:
                    return null;
            }
        }

        public static DataValue Deserialize(XElement element)
        {
            var name = element.Name?.LocalName;
            if (name == null)
            {
                throw new Exception("no node name");
            }

            if (element.NodeType == System.Xml.XmlNodeType.Element)
            {
                // Any child element makes this an object; attributes other than Type, and text
                // mixed in with the children, are ignored.
                if (element.HasElements)
                {
                    var result = new DataObject();

                    var attrType = element.Attribute("Type")?.Value;
                    if (attrType != null)
                    {
                        result.SubType = attrType;
                    }

                    foreach (var child in element.Elements())
                    {
                        var testValue = Deserialize(child);
                        var testName = child.Name?.LocalName;

                        // Empty child values are not stored, which matches ToXml omitting empty
                        // values.
                        if ((testName != null) && (!testValue.IsEmpty))
                        {
                            Log.DebugOut($"XML set property: {testName} = {testValue}");
                            result.Set(testName, testValue);
                        }
                    }

                    return result.ToDataValue();
                }
                else
                {
                    // TryCreate turns the leaf's text into a DataValue; if that fails the element
                    // yields Empty, which a parent then drops.
                    if (DataValue.TryCreate(element.Value, out var result))
                    {
                        return result;
                    }
                }
            }
            else
            {
                Log.DebugOut("XML skipped node: " + element.ToString());
            }

            return DataValue.Empty;
        }

        /// <summary>
        /// Overriding this changes the root element name that Serialize uses.
        /// </summary>
        public virtual string GetRootName()
        {
            return "OblaRo";
        }
    }
}
