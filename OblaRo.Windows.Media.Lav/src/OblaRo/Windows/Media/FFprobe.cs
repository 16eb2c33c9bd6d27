/*
 * Probes a media file by running the ffprobe executable as a hidden child process, parsing its
 * JSON report into the FFprobe* classes below and turning that into an IAudiovisualInfo.
 * GetMediaInfo checks the settings and the input file, normalizes the path and consults a cache.
 * On a miss it starts the process through CreateStartInfo, reads stdout to the end, waits for exit
 * and maps the result with FFprobeInfo.ToAudiovisualInfo, which maps each stream with
 * FFprobeStream.ToAudiovisualStreamInfo. The cache is a concurrent dictionary shared by all
 * callers of this application-scoped service, and an entry is reused only while the file's byte
 * length still matches.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Windows.Media {
  [ServiceRegistration(ServiceInstanceScope.Application, typeof(IAudiovisualProbe))]
  public class FFprobe:ServiceBase, IAudiovisualProbe {
    /// <summary>
    /// Keyed by the path after prefix stripping and short-path conversion in GetMediaInfo, not by
    /// the caller's original string.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAudiovisualInfo> _cache = new();

    public FFprobe(Lazy<IOblaRoContext> oblaRoContext):base(oblaRoContext) { }

    public IAudiovisualInfo GetMediaInfo(string filePath, CancellationToken token = default) =>
      this.GetMediaInfo(filePath, false, token);

    public IAudiovisualInfo GetMediaInfo(string filePath, bool forceRefresh,
      CancellationToken token = default) {
      // A missing ProbeSettings, or one of another type, falls back to a default FFprobeSettings.
      // Failed validation returns AudiovisualInfo.Unknown instead of throwing. Settings are
      // checked before the file, so an absent file with invalid settings yields Unknown rather
      // than FileNotFoundException.
      if((this.OblaRoContext.AppSettings.AudiovisualSettings.ProbeSettings as FFprobeSettings ?? 
        new FFprobeSettings()) is not { } ffprobeSettings || 
          !ffprobeSettings.Validate(this.OblaRoContext.FileManager)) {
        return AudiovisualInfo.Unknown;
      }
      if(!this.OblaRoContext.FileManager.IsFile(filePath)) {
        throw new FileNotFoundException("Input file not found", filePath);
      }

      string ffprobePath = ffprobeSettings.FFprobePath;

      // Removes a leading "//?/" (four characters) so the rest of the method and ffprobe see the
      // path without it.
      if(filePath.StartsWith(@"//?/")) {
        filePath = filePath.Substring(4);
      }

      // Paths over 259 characters are swapped for the Windows short form. If GetShortPathName
      // fails or needs more than the 259-character buffer, nothing is written, the buffer stays
      // empty and the long path is kept. Because this runs before the cache lookup, the short form
      // becomes the cache key.
      if(filePath.Length > 259) {
        try {
          var buffer = new System.Text.StringBuilder(259);
          _ = Win32.Kernel32.GetShortPathName(filePath, buffer, 259);
          if(buffer.Length > 0) {
            filePath = buffer.ToString();
          }
        } catch(Exception) { }
      }

      // forceRefresh skips the lookup but not the store at the end, so a forced probe also
      // replaces the cached entry.
      if(!forceRefresh && this.TryGetCachedInfo(filePath, out var cachedInfo)) {
        return cachedInfo;
      }

      string jsonString;
      FFprobeInfo? info;

      using(var process = Process.Start(CreateStartInfo(ffprobePath, filePath))) {
        // Stderr is drained asynchronously so that error output filling its pipe can't stall
        // ffprobe while stdout is read synchronously below.
        process.BeginErrorReadLine();
        token.ThrowIfCancellationRequested();
        // Blocks until ffprobe closes stdout. The token is not observed during this read, only
        // before it and after a non-zero exit.
        jsonString = process.StandardOutput.ReadToEnd();

        try {
          // Deserializing before WaitForExit means empty or malformed output throws a
          // JsonException into the catch below. The literal JSON null deserializes to null and is
          // rejected after the exit-code check.
          info = JsonSerializer.Deserialize<FFprobeInfo>(jsonString);
          process.WaitForExit();
          // Only exit code 0 is accepted. For any other code, a pending cancellation surfaces
          // as OperationCanceledException rather than the generic failure.
          if(process.ExitCode != 0) {
            token.ThrowIfCancellationRequested();
            throw new Exception($@"ffprobe failed with code {process.ExitCode}");
          }
          process.Close();

          if(info == null) {
            throw new Exception("Failed deserialization.");
          }

          // Rebuilt from directory and file name only for the log line; the unmodified filePath is
          // what gets stored and cached.
          string flattenedPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
          // Example log line for an MP4 with both tracks: "[ h264 | aac | mov,mp4,m4a,3gp,3g2,mj2
          // ] C:\clips\a.mp4".
          string audioFormat = info.AudioStream?.CodecName ?? "no audio",
            videoFormat = info.VideoStream?.CodecName ?? "no video",
            containerFormat = info.Format?.FormatName ?? "unknown format";

          Log.Info($@"[ {videoFormat} | {audioFormat} | {containerFormat} ] {flattenedPath}");
          var result = info.ToAudiovisualInfo(filePath);

          // Remove-then-add overwrites an entry left from a forced refresh or a size mismatch,
          // since TryAdd alone would keep the old value.
          _ = this._cache.TryRemove(filePath, out _);
          _ = this._cache.TryAdd(filePath, result);
          return result;
        } catch(Exception e) {
          // Every failure in the block (bad exit code, bad JSON, null result) is logged with the
          // raw output and rethrown with its original stack.
          Log.Info($@"Failed to probe media: '{e.Message}'; JSON='{jsonString}'");
          throw;
        }
      }
    }
    /// <summary>
    /// A hit needs both a stored entry and an equal byte count. A file rewritten to a different
    /// size is probed again, but a same-size change still returns the old info. FileInfo.Length
    /// relies on the existence check done earlier in GetMediaInfo.
    /// </summary>
    private bool TryGetCachedInfo(string path, out IAudiovisualInfo info) {
      if(!this._cache.TryGetValue(path, out info)) {
        return false;
      }
      var file = new FileInfo(path);
      if(info.Bytes != file.Length) {
        return false;
      }
      return true;
    }
    /// <summary>
    /// Throws InvalidOperationException when the configured executable is absent. Stdout and stderr
    /// are redirected without the shell, as Process requires for redirection, and the temp folder
    /// serves as working directory.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string ffprobePath, string mediaPath) {
      if(!File.Exists(ffprobePath)) {
        throw new InvalidOperationException("Can't locate ffprobe.");
      }
      // "-v error" keeps ffprobe's own logging to errors, and the show and print flags make stdout
      // a single JSON object with "streams" and "format".
      const string arguments = @"-v error -hide_banner -show_streams -show_format -print_format json";

      // The media path is wrapped in double quotes so a path with spaces stays one argument.
      return new ProcessStartInfo {
        Arguments = $@" {arguments} ""{mediaPath}""",
        FileName = ffprobePath,
        CreateNoWindow = true,
        RedirectStandardInput = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        WindowStyle = ProcessWindowStyle.Hidden,
        WorkingDirectory = Path.GetTempPath()
      };
    }
  }

  /// <summary>
  /// Top-level shape of ffprobe's JSON report; either part is null when absent from the output.
  /// </summary>
  public class FFprobeInfo {
    [JsonPropertyName("streams")]
    public FFprobeStream[]? Streams { get; set; }

    [JsonPropertyName("format")]
    public FFprobeFormat? Format { get; set; }

    public IAudiovisualInfo ToAudiovisualInfo(string path) {
      // Streams that are neither audio nor video map to null. OfType skips nulls, so VideoStream
      // and AudioStream become the first real stream of each kind.
      var streams = this
        .Streams?
        .Select(s => s.ToAudiovisualStreamInfo())
        .ToReadOnly() ?? 
        ReadOnlyArray<IAudiovisualStreamInfo>.Empty;

      var result = new AudiovisualInfo {
        Path = path,
        Streams = streams,
        VideoStream = streams.OfType<IVideoStreamInfo>().FirstOrDefault(),
        AudioStream = streams.OfType<IAudioStreamInfo>().FirstOrDefault()
      };

      result.FormatDescription = this.Format?.FormatLongName;
      string? formatName = this.Format?.FormatName;

      // "mov,mp4,m4a,3gp,3g2,mj2" is the single name ffprobe reports for the whole MP4/MOV family.
      // It is split on the raw DTO's video stream: an .m4a with only an aac stream becomes
      // Mp4_Audio. FormatDescription starts as the long name and is overridden only for MP4 and
      // GIF.
      switch(formatName) {
        case "mov,mp4,m4a,3gp,3g2,mj2":
          if(this.VideoStream == null) {
            result.Format = AudiovisualFileFormat.Mp4_Audio;
            result.FormatDescription = @"MP4 Audio";
          } else {
            result.Format = AudiovisualFileFormat.Mpeg4;
            result.FormatDescription = @"MP4 / MOV";
          }
          break;
        case "mpeg":
          result.Format = AudiovisualFileFormat.Mpeg1;
          break;
        case "mp3":
          result.Format = AudiovisualFileFormat.Mp3;
          break;
        case "asf":
          result.Format = AudiovisualFileFormat.Wmv;
          break;
        case "gif":
          result.Format = AudiovisualFileFormat.Image_Gif;
          result.FormatDescription = "Graphics Interchange Format (GIF)";
          break;
        default:
          // A report with no format name is Unknown. Any other name, such as "matroska,webm", is
          // Unsupported.
          result.Format = formatName is null ? AudiovisualFileFormat.Unknown : AudiovisualFileFormat.Unsupported;
          break;
      }

      // Durations arrive as text in seconds: "12.345000" gives 12345 ms. Zero or negative values
      // leave Duration unset, while StartTime below accepts any parsed value.
      if(float.TryParse(this.Format?.Duration ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out float durationSeconds)) {
        if(durationSeconds > 0.0f) {
          result.Duration = TimeSpan.FromMilliseconds(durationSeconds * 1000d);
        }
      }
      if(float.TryParse(this.Format?.StartTime ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out float startTimeSeconds)) {
        result.StartTime = TimeSpan.FromMilliseconds(startTimeSeconds * 1000d);
      }
      // Size is the file's byte count and feeds the size check in TryGetCachedInfo; an unparsable
      // size leaves Bytes unset.
      if(long.TryParse(this.Format?.Size, out long bytes)) {
        result.Bytes = bytes;
      }

      return result;
    }

    /// <summary>
    /// First stream of each kind on the raw DTO, used by the MP4 split above and by the log line in
    /// GetMediaInfo.
    /// </summary>
    public FFprobeStream? VideoStream => this.Streams?.FirstOrDefault(s => s.IsVideo);
    public FFprobeStream? AudioStream => this.Streams?.FirstOrDefault(s => s.IsAudio);
    public bool HasAudio => this.AudioStream != null;
    public bool HasVideo => this.VideoStream != null;
  }
  /// <summary>
  /// ffprobe emits these numbers as JSON strings, so they are kept as text and parsed with the
  /// invariant culture in ToAudiovisualInfo.
  /// </summary>
  public class FFprobeFormat {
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
  /// <summary>
  /// QuickTime metadata keys; they are deserialized here but not read anywhere in this file.
  /// </summary>
  public class FFprobeFormatTags {
    [JsonPropertyName("com.apple.quicktime.model")]
    public string? QuicktimeModel { get; set; }

    [JsonPropertyName("com.apple.quicktime.software")]
    public string? QuicktimeSoftware { get; set; }
  }

  /// <summary>
  /// Per-stream tags. Rotate is the fallback source of rotation in ToVideoStreamInfo.
  /// </summary>
  public class FFprobeStreamTags {
    [JsonPropertyName("rotate")]
    public string? Rotate { get; set; }

    [JsonPropertyName("handler_name")]
    public string? HandlerName { get; set; }

    [JsonPropertyName("encoder")]
    public string? Encoder { get; set; }
  }
  /// <summary>
  /// Side data entries; a non-zero Rotation takes precedence over the rotate tag.
  /// </summary>
  public class FFprobeStreamSideData {
    [JsonPropertyName("rotation")]
    public float Rotation { get; set; }

    [JsonPropertyName("side_data_type")]
    public string? SideDataType { get; set; }

    // 0.000000 0.000000 0.000000 0.000000 1073741824.000000 0.000000 0.000000 0.000000 1073741824.000000
    [JsonPropertyName("displaymatrix")]
    public string? DisplayMatrix { get; set; }
  }

  /// <summary>
  /// One entry of the "streams" array. It carries both video and audio fields, and the unused ones
  /// stay null or zero, e.g. Width is 0 for an audio stream.
  /// </summary>
  public class FFprobeStream {
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("codec_name")]
    public string? CodecName { get; set; }

    [JsonPropertyName("codec_long_name")]
    public string? CodecLongName { get; set; }

    [JsonPropertyName("codec_type")]
    public string? CodecType { get; set; }

    [JsonPropertyName("start_time")]
    public string? StartTime { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }

    // video:

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("pix_fmt")]
    public string? PixelFormat { get; set; }

    [JsonPropertyName("avg_frame_rate")]
    public string? AverageFramesPerSecond { get; set; } // 30000/1001

    [JsonPropertyName("bit_rate")]
    public string? BitsPerSecond { get; set; }

    [JsonPropertyName("sample_rate")]
    public string? SamplesPerSecond { get; set; }

    [JsonPropertyName("channels")]
    public int Channels { get; set; }

    [JsonPropertyName("sample_aspect_ratio")]
    public string? SampleAspectRatio { get; set; } // -1:1

    [JsonPropertyName("display_aspect_ratio")]
    public string? DisplayAspectRatio { get; set; } // 9:16

    [JsonPropertyName("tags")]
    public FFprobeStreamTags? Tags { get; set; }

    [JsonPropertyName("side_data_list")]
    public FFprobeStreamSideData[]? SideDataList { get; set; }

    /// <summary>
    /// Dispatches on codec_type; subtitle, data and any other type give null.
    /// </summary>
    public IAudiovisualStreamInfo? ToAudiovisualStreamInfo() {
      if(this.IsVideo) {
        return this.ToVideoStreamInfo();
      }
      if(this.IsAudio) {
        return this.ToAudioStreamInfo();
      }
      return null;
    }

    private VideoStreamInfo? ToVideoStreamInfo() {
      if(!this.IsVideo) {
        return null;
      }
      var result = new VideoStreamInfo {
        CodecDescription = this.CodecLongName
      };
      // Only these exact codec names get a specific VideoCodec. Any other name, e.g. "hevc", is
      // Unsupported but keeps its long description.
      if(this.CodecName == "mpeg1video") {
        result.Codec = VideoCodec.Mpeg1;
      } else if(this.CodecName == "h264") {
        result.Codec = VideoCodec.H264;
      } else if(this.CodecName == "wmv") {
        result.Codec = VideoCodec.Wmv;
      } else if(this.CodecName == "wmv3") {
        result.Codec = VideoCodec.Wmv3;
      } else if(this.CodecName == "vc1") {
        result.Codec = VideoCodec.VC1;
      } else if(this.CodecName == "msmpeg4v3") {
        result.Codec = VideoCodec.MsMpeg4v3;
      } else if(this.CodecName == "gif") {
        result.Codec = VideoCodec.Image_Gif;
        result.CodecDescription = "Graphics Interchange Format (GIF)";
      } else {
        result.Codec = VideoCodec.Unsupported;
      }

      // Upper-cased, so "yuv420p" becomes "YUV420P".
      result.PixelFormat = this.PixelFormat?.ToUpper();
      result.Index = this.Index;
      // Same seconds-to-TimeSpan rule as the container: a non-positive duration is ignored.
      if(float.TryParse(this.Duration, NumberStyles.Float, CultureInfo.InvariantCulture, out float durationSeconds) && durationSeconds > 0.0f) {
        result.Duration = TimeSpan.FromMilliseconds(durationSeconds * 1000d);
      }
      if(float.TryParse(this.StartTime, NumberStyles.Float, CultureInfo.InvariantCulture, out float startTimeSeconds)) {
        result.StartTime = TimeSpan.FromMilliseconds(startTimeSeconds * 1000d);
      }
      // A bit rate beyond int range fails the parse and leaves BitsPerSecond unset.
      if(int.TryParse(this.BitsPerSecond, out int bitRate)) {
        result.BitsPerSecond = bitRate;
      }

      if(FractionI.TryParse(this.AverageFramesPerSecond, out var fps)) {
        result.AverageFramePerSecond = fps;
      }

      if(Spatial.Aspect.TryParse(this.SampleAspectRatio, out var sampleAspect)) {
        result.SampleAspect = sampleAspect;
      }

      if(Spatial.Aspect.TryParse(this.DisplayAspectRatio, out var displayAspect)) {
        result.DisplayAspect = displayAspect;
      }

      // The first non-zero side-data rotation has its sign flipped before being stored as
      // clockwise, while the tag value is stored as is. Side data -90 gives 90, and a tag "90"
      // with no side data also gives 90. When both are zero, RotationDegreesClockwise is left
      // untouched.
      if(this.SideDataList != null || this.Tags != null) {
        var sideData = this
          .SideDataList?
          .Where(d => d.Rotation != 0.0f)
          .FirstOrDefault()?
          .Rotation ?? 0.0f;
        // Unlike the other parses this uses NumberStyles.Any; an absent or unparsable tag counts
        // as 0.
        float tagRotateDegrees = float.TryParse(this.Tags?.Rotate ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out float tagRotateDegreesTemp) ? tagRotateDegreesTemp : 0.0f;

        if(sideData != 0.0f) {
          result.RotationDegreesClockwise = -sideData;
        } else if(tagRotateDegrees != 0.0f) {
          result.RotationDegreesClockwise = tagRotateDegrees;
        }
      }

      result.Width = this.Width;
      result.Height = this.Height;

      return result;
    }
    private AudioStreamInfo? ToAudioStreamInfo() {
      if(!this.IsAudio) {
        return null;
      }
      var result = new AudioStreamInfo();
      // Mapping of ffprobe audio codec names: aac to Mpeg4Audio, wma to WindowsMedia1, wmapro to
      // WindowsMedia2 and wmav2 to WindowsMedia3. Any other name is Unsupported.
      if(this.CodecName == "aac") {
        result.Codec = AudioCodec.Mpeg4Audio;
      } else if(this.CodecName == "mp2") {
        result.Codec = AudioCodec.Mp2;
      } else if(this.CodecName == "mp3") {
        result.Codec = AudioCodec.Mp3;
      } else if(this.CodecName == "wma") {
        result.Codec = AudioCodec.WindowsMedia1;
      } else if(this.CodecName == "wmapro") {
        result.Codec = AudioCodec.WindowsMedia2;
      } else if(this.CodecName == "wmav2") {
        result.Codec = AudioCodec.WindowsMedia3;
      } else {
        result.Codec = AudioCodec.Unsupported;
      }

      result.CodecDescription = this.CodecLongName;
      result.Index = this.Index;
      if(float.TryParse(this.Duration, NumberStyles.Float, CultureInfo.InvariantCulture, out float durationSeconds) && durationSeconds > 0.0f) {
        result.Duration = TimeSpan.FromMilliseconds(durationSeconds * 1000d);
      }
      if(float.TryParse(this.StartTime, NumberStyles.Float, CultureInfo.InvariantCulture, out float startTimeSeconds)) {
        result.StartTime = TimeSpan.FromMilliseconds(startTimeSeconds * 1000d);
      }
      if(int.TryParse(this.BitsPerSecond, out int bitRate)) {
        result.BitsPerSecond = bitRate;
      }
      // Sample rate arrives as text such as "44100"; Channels below is a JSON number and defaults
      // to 0 when absent.
      if(int.TryParse(this.SamplesPerSecond, out int sampleRate)) {
        result.SamplesPerSecond = sampleRate;
      }

      result.Channels = this.Channels;

      return result;
    }

    /// <summary>
    /// Exact, case-sensitive comparisons with ffprobe's codec_type values; a missing codec_type
    /// makes both false.
    /// </summary>
    public bool IsVideo => this.CodecType == "video";
    public bool IsAudio => this.CodecType == "audio";
  }
}
