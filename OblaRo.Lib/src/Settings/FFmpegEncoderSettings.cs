/*
 * Describes how to run an external ffmpeg encoder: where its executable lives and which named
 * encoding presets are offered. The constructor applies defaults, which build the executable path
 * from the platform's architecture name and fill the inherited option list with four presets.
 * Validate accepts the path if a file exists there as given or under the install folder. CopyTo
 * copies the base fields first and then the path. CloneEmpty returns a default instance that a
 * caller can fill through CopyTo.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace OblaRo.Settings;

public class FFmpegEncoderSettings : AudiovisualEncoderSettings
{
  private string _ffmpegPath;

  public FFmpegEncoderSettings()
  {
    // SetDefaults is virtual, but it is sealed here, so this constructor call cannot reach an
    // override in a further subclass.
    SetDefaults();
  }

  public sealed override void SetDefaults()
  {
    base.SetDefaults();

    // The path is relative. For an architecture name X it becomes "./Libraries/ffmpeg-X/ffmpeg",
    // which is why Validate also tries it under the install folder.
    FFmpegPath = "./Libraries/ffmpeg-" + Globals.Platform.Runtime.GetArchitectureName(true) + "/ffmpeg";

    // Each preset getter returns a new object, so the options share no instances. Mpeg4Audio_Aac
    // is not among the four.
    IReadOnlyArray<Option<AudiovisualEncodingParameters>> encodingParameterOptions =
      ReadOnlyArray.AsReadOnlyArray(
        Option.Create("MPEG-4 - H.264/AVC", Mpeg4Video_H264),
        Option.Create("MPEG-4 - H.265/HEVC", Mpeg4Video_H265),
        Option.Create("MPEG-1", Mpeg1Video),
        Option.Create("Windows Media Video", WMV));

    EncodingParameterOptions.SetItems(encodingParameterOptions);
  }

  public override bool Validate(IFileManager fileManager)
  {
    string ffmpeg = FFmpegPath;
    // A null, empty or blank path fails before any file check.
    if (string.IsNullOrWhiteSpace(ffmpeg))
      return false;

    if (fileManager.IsFile(ffmpeg))
      return true;

    // Path.Combine returns its second argument unchanged when that argument is absolute, so for an
    // absolute path this repeats the first check.
    ffmpeg = System.IO.Path.Combine(fileManager.Paths.InstallFolder, ffmpeg);
    return fileManager.IsFile(ffmpeg);
  }

  public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    // Only the base fields are copied when the destination is some other encoder settings type.
    if (destination is FFmpegEncoderSettings destFF)
    {
      destFF.FFmpegPath = FFmpegPath;
    }
  }

  public override AudiovisualEncoderSettings CloneEmpty()
  {
    // The new instance already holds defaults from its constructor.
    return new FFmpegEncoderSettings();
  }

  public string FFmpegPath
  {
    get => _ffmpegPath;
    set => this.Notifier.SetProperty(ref _ffmpegPath, value);
  }

  [JsonIgnore]
  public static AudiovisualEncodingParameters Mpeg4Audio_Aac
  {
    // Each read of these presets builds a new object, so changing one result does not affect later
    // reads.
    get => new()
    {
      Format = AudiovisualFileFormat.Mpeg4Audio,
      AudioEncoding = AudioCodec.Aac,
      VideoEncoding = VideoCodec.Avc,
    };
  }

  [JsonIgnore]
  public static AudiovisualEncodingParameters Mpeg4Video_H264
  {
    get => new()
    {
      Format = AudiovisualFileFormat.Mpeg4Video,
      AudioEncoding = AudioCodec.Aac,
      VideoEncoding = VideoCodec.Avc,
    };
  }

  [JsonIgnore]
  public static AudiovisualEncodingParameters Mpeg4Video_H265
  {
    get => new()
    {
      Format = AudiovisualFileFormat.Mpeg4Video,
      AudioEncoding = AudioCodec.Aac,
      VideoEncoding = VideoCodec.H265,
    };
  }

  [JsonIgnore]
  public static AudiovisualEncodingParameters Mpeg1Video
  {
    get => new()
    {
      Format = AudiovisualFileFormat.Mpeg1Video,
      AudioEncoding = AudioCodec.Mpeg1Layer2,
      VideoEncoding = VideoCodec.Mpeg1,
    };
  }

  [JsonIgnore]
  public static AudiovisualEncodingParameters WMV
  {
    get => new()
    {
      Format = AudiovisualFileFormat.Wmv,
      AudioEncoding = AudioCodec.WindowsMediaAudio2,
      VideoEncoding = VideoCodec.Wmv2,
    };
  }
}
