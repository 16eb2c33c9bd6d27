/*
 * Builds output filenames for media records from a chosen format, an optional prefix and an
 * optional extension, and passes the result through the path sanitizer. The extension-less variant
 * calls the same builder with a null extension.
 */
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.IO;

public static class OutputFilenameFormatExtensions
{
    /// <summary>
    /// Gets the filename without extension for export/output.
    /// </summary>
    public static string GetFilenameWithoutExtension(this OutputFilenameFormat f, IMediaRecord media, string
        prefix = null)
    {
        return GetFilename(f, media, null, prefix);
    }

    /// <summary>
    /// Gets the filename for export/output.
    /// </summary>
    /// <param name="record">Record.</param>
    /// <param name="extension">Extension.</param>
    public static string GetFilename(this OutputFilenameFormat format, IMediaRecord record, string extension,
        string prefix = null)
    {
        Guard.IsNotNull(record, nameof(record));

        // A scene uses its parent's name; otherwise a clip uses its parent's name, and any other
        // record uses its own name.
        var clipName = (record as ISceneRecord)?.Parent?.Name;

        if (clipName == null)
        {
            clipName = (record as IClipRecord)?.Parent?.Name ?? record.Name;
        }

        string filename;

        switch (format)
        {
            case OutputFilenameFormat.Id:
            // IdName with a blank name falls back to the barcode alone, so the result never ends
            // with a bare " - " separator.
            case OutputFilenameFormat.IdName when string.IsNullOrWhiteSpace(clipName):
                filename = record.Barcode;
                break;

            case OutputFilenameFormat.Name:
                filename = clipName ?? record.Barcode;
                break;

            // Reached by IdName with a name and by Unknown; for example, barcode A1 and name Reel
            // give "A1 - Reel".
            default:
                filename = record.Barcode + " - " + clipName;
                break;
        }

        Guard.IsNotNull(filename, nameof(filename));

        if (prefix != null)
        {
            filename = prefix + filename;
        }

        if (extension == null)
        {
            extension = string.Empty;
        }

        // The prefix is already joined, the extension is appended, then '_' is passed to the
        // sanitizer and the whole result is trimmed.
        return (PathHelper.SanitizeFilename(filename?.Trim() + extension, '_')).Trim();
    }
}
