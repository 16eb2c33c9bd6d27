using System.IO;
using System.Text;

namespace OblaRo.Utils
{
    /// <summary>
    /// Tells the encoding of a text file from its byte order mark.
    /// </summary>
    public static class TextEncodingHelper
    {
        /// <summary>
        /// The encoding named by the file's byte order mark (UTF-8, UTF-16 or UTF-32), or null when
        /// the file has none, so the caller picks its default.
        /// </summary>
        public static Encoding? DetectTextFileEncoding(string path)
        {
            var bom = new byte[4];
            int count;
            using (var stream = File.OpenRead(path))
            {
                count = stream.Read(bom, 0, bom.Length);
            }

            if (count >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            {
                return new UTF8Encoding(true);
            }

            if (count >= 4 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0 && bom[3] == 0)
            {
                return new UTF32Encoding(false, true);
            }

            if (count >= 4 && bom[0] == 0 && bom[1] == 0 && bom[2] == 0xFE && bom[3] == 0xFF)
            {
                return new UTF32Encoding(true, true);
            }

            if (count >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            {
                return new UnicodeEncoding(false, true);
            }

            if (count >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
            {
                return new UnicodeEncoding(true, true);
            }

            return null;
        }
    }
}
