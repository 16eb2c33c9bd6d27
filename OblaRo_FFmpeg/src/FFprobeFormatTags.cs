/*
 * Reads two QuickTime metadata keys from the format tags; any other tag is skipped during
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeFormatTags
{
    [JsonPropertyName("com.apple.quicktime.model")]
    public string? QuicktimeModel { get; set; }

    [JsonPropertyName("com.apple.quicktime.software")]
    public string? QuicktimeSoftware { get; set; }
}
