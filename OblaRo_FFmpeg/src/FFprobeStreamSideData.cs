/*
 * One side_data_list entry; FFprobeStream uses the first non-zero Rotation, negated into a
 * clockwise angle.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeStreamSideData
{
    [JsonPropertyName("rotation")]
    public float Rotation { get; set; }

    [JsonPropertyName("side_data_type")]
    public string? SideDataType { get; set; }

    [JsonPropertyName("displaymatrix")]
    public string? DisplayMatrix { get; set; }
}
