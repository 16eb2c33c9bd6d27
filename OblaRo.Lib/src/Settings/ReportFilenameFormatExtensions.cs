/*
 * Builds a media report's base filename from the media's Id, its Name, or both.
 */
using OblaRo.Models;

namespace OblaRo.Settings;


public static class ReportFilenameFormatExtensions
{
    public static string GetFilenameWithoutExtension(this ReportFilenameFormat f, IL1Media media)
    {
        // Unknown and any undefined value use the combined form; trimming drops stray separators,
        // e.g. Id "7" with an empty Name gives "7 - ", which is trimmed to "7".
        return f switch
        {
            ReportFilenameFormat.Id             => media.Id,
            ReportFilenameFormat.Name           => media.Name,
            ReportFilenameFormat.Unknown or _  => $"{media.Id} - {media.Name}".Trim(' ', '-'),
        };
    }
}
