using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Serialization;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;
using OblaRo.IO;

namespace OblaRo.Utils
{
    /// <summary>
    /// Reads and writes XML documents (settings, transcripts, treatments) through the framework's
    /// XML serializer; one serializer is kept per type, since building one is slow.
    /// </summary>
    public static class XmlUtil
    {
        private static readonly ConcurrentDictionary<Type, XmlSerializer> Serializers = new();

        /// <summary>
        /// Reads the file at <paramref name="path"/> as a <typeparamref name="T"/>.
        /// </summary>
        public static T Load<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return (T)GetSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// Writes <paramref name="dto"/> to <paramref name="path"/>: first to a file beside it, which
        /// then replaces the old file, so a failed write leaves the old file as it was.
        /// </summary>
        public static void Save<T>(T dto, string path, IFileManager fileManager)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                fileManager.EnsureFolder(folder);
            }

            var savingPath = path + ".saving";
            using (var stream = File.Create(savingPath))
            {
                GetSerializer(typeof(T)).Serialize(stream, dto);
            }

            fileManager.Replace(savingPath, path);
        }

        /// <summary>
        /// Builds the serializer of the XML document the program reads at start, its settings (the
        /// workspaces among them), ahead of its first use.
        /// </summary>
        public static void PrefetchSerializers() => GetSerializer(typeof(Dto.AppSettingsDto));

        private static XmlSerializer GetSerializer(Type type) => Serializers.GetOrAdd(type, t => new XmlSerializer(t));
    }
}
