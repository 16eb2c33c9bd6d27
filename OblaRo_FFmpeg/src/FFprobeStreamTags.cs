/*
 * Per-stream tags; FFprobeStream parses Rotate as a clockwise angle, used only when side data
 * gives no rotation.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeStreamTags
{
    [JsonPropertyName("rotate")]
    public string? Rotate { get; set; }

    [JsonPropertyName("handler_name")]
    public string? HandlerName { get; set; }

    [JsonPropertyName("encoder")]
    public string? Encoder { get; set; }
}
