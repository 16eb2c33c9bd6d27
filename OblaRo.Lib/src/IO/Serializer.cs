/*
 * Defines serializers that turn a DataValue into a stream and back. The extensions route strings,
 * single ISerializable objects and sequences of them through that one stream-based contract.
 * Objects are first converted to a data object and then a DataValue; deserialization builds a
 * DataValue and asks it to create an instance of the requested type.
 */
using System.Collections.Generic;
using System.IO;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.IO
{
    public abstract class Serializer : ISerializer
    {
        public abstract void Serialize(Data.DataValue source, Stream destination);

        public abstract Data.DataValue Deserialize(Stream source);

        public abstract Data.DataValue Deserialize(string source);
    }

    public static class SerializerExtensions
    {
        public static string Serialize(this ISerializer s, Data.DataValue source)
        {
            using (var memoryStream = new MemoryStream())
            {
                s.Serialize(source, memoryStream);
                
                // The stream must be rewound after writing, or the reader would start at the end
                // and return an empty string.
                memoryStream.Position = 0;
                using (var sr = memoryStream.CreateTextReader(true))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static string Serialize(this ISerializer s, IEnumerable<ISerializable> source)
        {
            return s.Serialize(source.ToDataValue());
        }

        public static string Serialize(this ISerializer s, ISerializable source)
        {
            return s.Serialize(source.ToDataObject().ToDataValue());
        }

        public static void Serialize(this ISerializer s, ISerializable source, Stream destination)
        {
            s.Serialize(source.ToDataObject().ToDataValue(), destination);
        }

        public static T DeserializeObject<T>(this ISerializer s, string source)
            where T : class, ISerializable, new()
        {
            var dataObject = s.Deserialize(source);
            // An empty deserialized value means there is no object, so null is returned instead of
            // an error. Any other value that cannot become a T throws.
            if (dataObject.IsEmpty)
            {
                return null;
            }

            object instance;
            if (!dataObject.TryCreateInstanceAs(typeof(T), out instance) || !(instance is T result))
            {
                throw new System.Exception("Failed to create object");
            }

            return result;
        }

        public static T DeserializeObject<T>(this ISerializer s, Stream source)
            where T : class, ISerializable, new()
        {
            // Same rules as the string overload: null for an empty value, and an exception when no
            // T can be created.
            var dataObject = s.Deserialize(source);
            if (dataObject.IsEmpty)
            {
                return null;
            }

            object instance;
            if (!dataObject.TryCreateInstanceAs(typeof(T), out instance) || !(instance is T result))
            {
                throw new System.Exception("Failed to create object");
            }

            return result;
        }
    }
}
