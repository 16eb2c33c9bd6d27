/*
 * Root of ffprobe's JSON output, holding the deserialized streams and format. ToAudiovisualInfo
 * turns them into an AudiovisualInfo for a given path. Copy converts each stream and keeps the
 * first video and first audio result, then CopyFormat maps the container name. Finally, the
 * format's duration, start time and size strings are parsed with invariant culture.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Media;

public class FFprobeInfo
{
    [JsonPropertyName("streams")]
    public FFprobeStream[]? Streams { get; set; }


    [JsonPropertyName("format")]
    public FFprobeFormat? Format { get; set; }

    /// <summary>
    /// First stream whose codec_type is "video", or null when Streams is null or has none;
    /// CopyFormat uses it to tell MP4 audio from MP4 video.
    /// </summary>
    public FFprobeStream? VideoStream => Streams?.FirstOrDefault(s => s.IsVideo);

    public FFprobeStream? AudioStream => Streams?.FirstOrDefault(s => s.IsAudio);

    public bool HasAudio => AudioStream is not null;

    public bool HasVideo => VideoStream is not null;

    public IAudiovisualInfo ToAudiovisualInfo(string path)
    {
        var destination = new AudiovisualInfo
        {
            Path = path
        };

        Copy(this, destination);
        return destination;
    }

    private static void Copy(FFprobeInfo source, AudiovisualInfo destination)
    {
        // Streams that are neither audio nor video convert to null and are dropped here; a missing
        // streams array gives an empty list, not null.
        var streams = source.Streams?
            .Select(s => s.ToAudiovisualStreamInfo())
            .WhereNotNull()
            .ToReadOnly() ?? ReadOnlyArray<IAudiovisualStreamInfo>.Empty;


        destination.Streams = streams;
        destination.VideoStream = streams.OfType<IVideoStreamInfo>().FirstOrDefault();
        destination.AudioStream = streams.OfType<IAudioStreamInfo>().FirstOrDefault();

        CopyFormat(source, destination);

        // Duration is seconds as text, e.g. "12.5" becomes 12500 ms; a missing, unparsable, zero
        // or negative value leaves both Duration and IsDurationValid untouched.
        if(float.TryParse(source.Format?.Duration, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float duration) && duration > 0)
        {
            destination.Duration = TimeSpan.FromMilliseconds(duration * 1000);
            destination.IsDurationValid = true;
        }

        if(float.TryParse(source.Format?.StartTime, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float startTime))
        {
            destination.StartTime = TimeSpan.FromMilliseconds(startTime * 1000);
        }

        // FFprobe compares this parsed size with the file length on disk to decide whether a
        // cached result is still current.
        if(long.TryParse(source.Format?.Size, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long bytes))
        {
            destination.Bytes = bytes;
        }
    }

    private static void CopyFormat(FFprobeInfo source, AudiovisualInfo destination)
    {
        destination.FormatDescription = source.Format?.FormatLongName;

        // Matching is exact on ffprobe's format_name text; FormatLongName was already copied
        // above, and only the gif and MP4 branches overwrite it.
        switch (source.Format?.FormatName)
        {
            case "asf":
                destination.Format = AudiovisualFileFormat.Wmv;
                return;
            case "gif":
                destination.Format = AudiovisualFileFormat.Gif;
                destination.FormatDescription = "Graphics Interchange Format (GIF)";
                return;
            case "mov,mp4,m4a,3gp,3g2,mj2":
                // Checks the raw JSON streams, so an MP4-family file with no video stream is
                // classed as MP4 audio.
                if(source.VideoStream is null)
                {
                    destination.Format = AudiovisualFileFormat.Mpeg4Audio;
                    destination.FormatDescription = "MP4 Audio";
                }
                else
                {
                    destination.Format = AudiovisualFileFormat.Mpeg4Video;
                    destination.FormatDescription = "MP4 / MOV";
                }
                return;
            case "mp3":
                destination.Format = AudiovisualFileFormat.Mp3;
                return;
            case "mpeg":
                destination.Format = AudiovisualFileFormat.Mpeg1Video;
                return;
            case "wav":
                destination.Format = AudiovisualFileFormat.Wav;
                return;
            // A missing format object or format_name gives Unknown, while any unlisted name gives
            // Other.
            case null:
                destination.Format = AudiovisualFileFormat.Unknown;
                return;
            default:
                destination.Format = AudiovisualFileFormat.Other;
                return;
        }
    }
}
