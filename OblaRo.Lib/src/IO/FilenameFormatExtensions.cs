/*
 * Builds a filename for a media record according to a FilenameFormat. For the Original format the
 * name of the record's existing file is used when one is found. Otherwise the name comes from the
 * attachment, then the record, falling back to the barcode. The result gets the prefix and
 * extension, is trimmed, and is passed through PathHelper.SanitizeFilename.
 */
using System.IO;
using OblaRo.Models;

namespace OblaRo.IO
{
    public static class FilenameFormatExtensions
    {
        /// <summary>
        /// Generates a formatted filename without any extension
        /// </summary>
        public static string GetFilenameWithoutExtension(this FilenameFormat f, IMediaRecord media, string? prefix = null) =>
            GetSanitizedFilename(GetFilenameWithoutExtensionInternal(f, media), null, prefix);

        /// <summary>
        /// Generates a formatted filename with the given extension
        /// </summary>
        public static string GetFilename(this FilenameFormat f, IMediaRecord media, string? extension, string? prefix = null) =>
            GetSanitizedFilename(GetFilenameWithoutExtensionInternal(f, media), extension, prefix);

        private static string GetFilenameWithoutExtensionInternal(FilenameFormat format, IMediaRecord record)
        {
            // Original only uses the existing name when the record has a file and the file is
            // found. Otherwise it falls through to the switch, where it hits the default arm and
            // yields the bare barcode.
            if (format == FilenameFormat.Original && record is IMediaRecordWithFile recordWithMedia)
            {
                if (recordWithMedia.TryFindExistingMediaPath(out string? path))
                {
                    return Path.GetFileNameWithoutExtension(path);
                }
            }

            var hasName = TryGetName(record, out var name);
            var id = record.Barcode;

            // Example: barcode 'A12' with name 'Scan' gives 'A12 - Scan' for IdName and 'Scan' for
            // Name. With no usable name, both give 'A12'.
            return format switch
            {
                FilenameFormat.IdName when hasName => id + " - " + name,
                FilenameFormat.Name when hasName => name,
                _ => id,
            };
        }

        private static bool TryGetName(IMediaRecord record, out string name)
        {
            // A Deposition never supplies a name, so it is always named by barcode.
            if (record is Deposition)
            {
                name = string.Empty;
                return false;
            }

            if (record is IRecordWithAttachment recordWithAttachment)
            {
                var attName = recordWithAttachment.Attachment?.Name;
                // A blank attachment name does not end the search; the record's own name is tried
                // next.
                if (attName != null && !string.IsNullOrWhiteSpace(attName))
                {
                    name = attName;
                    return true;
                }
            }

            var recordName = record.Name;
            if (recordName != null && !string.IsNullOrWhiteSpace(recordName))
            {
                name = recordName;
                return true;
            }

            name = string.Empty;
            return false;
        }

        private static string GetSanitizedFilename(string filename, string? extension, string? prefix = null)
        {
            if (prefix != null)
            {
                filename = prefix + filename;
            }

            extension ??= string.Empty;
            // Spaces and dashes are trimmed before the extension is appended, so an empty barcode
            // turns ' - Scan' into 'Scan'. The prefix is already joined at this point, so its
            // leading spaces or dashes are trimmed too.
            return PathHelper.SanitizeFilename(filename?.Trim([' ', '-']) + extension, '_', false)?.Trim();
        }
    }
}
