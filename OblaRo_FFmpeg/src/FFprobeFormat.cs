/*
 * Maps ffprobe's format object; duration, start_time and size stay as strings here and are parsed
 * with invariant culture in FFprobeInfo.Copy, where a missing value leaves its target unset.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeFormat
{
    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("format_name")]
    public string? FormatName { get; set; }

    [JsonPropertyName("format_long_name")]
    public string? FormatLongName { get; set; }

    [JsonPropertyName("start_time")]
    public string? StartTime { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }

    [JsonPropertyName("tags")]
    public FFprobeFormatTags? Tags { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }
}
