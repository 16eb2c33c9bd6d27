using OblaRo.Data;
using System.IO;

namespace OblaRo.IO
{
    /// <summary>
    /// Provides the ability to serialize and deserialize an <see cref="ISerializable"/> object.
    /// </summary>
    public interface ISerializer
    {
        /// <summary>
        /// Converts between DataValue trees and a stream or string.
        /// </summary>
        void Serialize(DataValue source, Stream destination);

        DataValue Deserialize(Stream source);

        DataValue Deserialize(string source);
    }
}
