/*
 * Builds FFmpeg command-line argument strings for four jobs: concatenating files from a list,
 * cutting and encoding an audio range, compositing layered video, and encoding an image sequence.
 * Serialize picks the builder from the task. In the video path, EncodeVideo appends one input per
 * layer, then an optional black color input and an optional silent audio input, in that order.
 * GetFilters relies on that order to address those inputs by index. It returns a filter_complex
 * graph whose final video and audio labels EncodeVideo maps. Codec names come from
 * TryGetCodecParams and TryGetAudioCodecParam, which map encoding enums and the chosen hardware
 * encoder to FFmpeg encoder names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Windows.Media
{
  internal class CommandBuilder
  {
    /// <summary>
    /// Returns null for an unrecognised task. The audio task encodes only the first layer and
    /// throws ArgumentException when there are none. The image task uses the first input path as
    /// the file pattern.
    /// </summary>
    internal static string Serialize(FFmpegAudiovisualEncoder.EngineParameters engineParameters, IMediaContext mediaContext)
    {
      var osp = engineParameters;

      switch (osp.Task)
      {
        case FFmpegAudiovisualEncoder.FFmpegTask.Concatenate:
          return Concatenate(osp.InputPaths.FirstOrDefault(), osp.OutputFile.Path);
        case FFmpegAudiovisualEncoder.FFmpegTask.EncodeAudio:
          return EncodeAudio(osp.Layers.FirstOrDefault() ?? throw new ArgumentException(), osp.OutputFile.Path, osp.ConversionOptions, mediaContext);
        case FFmpegAudiovisualEncoder.FFmpegTask.EncodeVideo:
          return EncodeVideo(osp.Layers, osp.OutputFile.Path, osp.ConversionOptions, osp.Devices, mediaContext);
        case FFmpegAudiovisualEncoder.FFmpegTask.EncodeImages:
          return EncodeImages(osp.InputPaths[0], osp.OutputFile.Path, osp.ConversionOptions, osp.Devices);
        default:
          return null;
      }
    }

    /// <summary>
    /// Uses the concat demuxer to read the list file. -safe 0 lets it accept any path written in
    /// that list, and -c copy writes the streams out without re-encoding.
    /// </summary>
    static string Concatenate(string concatFilePath, string outPath)
    {
      var builder = new StringBuilder();
      builder.AppendFormat(" -f concat -safe 0 -i \"{0}\" ", concatFilePath);
      builder.AppendFormat(" -c copy \"{0}\" ", outPath);

      return builder.ToString();
    }

    /// <summary>
    /// The -ss is placed before -i, so FFmpeg seeks the input instead of decoding up to the start.
    /// It is skipped when the range starts at zero. Only the audio streams of input 0 are mapped,
    /// and output is limited to the range duration.
    /// </summary>
    static string EncodeAudio(AudiovisualLayer layer, string outputFilePath, AudiovisualEncodingParameters param, IMediaContext mediaContext)
    {
      var cmd = new StringBuilder();
      cmd.Append($" -y -hide_banner ");

      if (layer.SourceRange.Begin > TimeSpan.Zero)
        cmd.Append($" -ss \"{layer.SourceRange.Begin.TotalSeconds}\" ");

      cmd.Append(" -i \"" + layer.SourcePath + "\" ");
      cmd.Append(" -map 0:a ");
      // Uses the default TimeSpan text, which FFmpeg reads as a clock time, e.g. 12.5 s becomes
      // 00:00:12.5000000.
      cmd.Append($" -t {layer.SourceRange.Duration} ");
      if (TryGetAudioCodecParam(param, out var acodec, out var forceFormat))
      {
        // Only AAC currently yields a container format, so only AAC output gets -f mp4.
        if (!string.IsNullOrEmpty(forceFormat))
          cmd.Append(" -f " + forceFormat + " ");
        cmd.Append(" -c:a " + acodec + " ");
      }

      if (param.AudioBitsPerSecond.HasValue)
        cmd.Append($" -b:a {param.AudioBitsPerSecond} ");
      if (param.AudioSamplesPerSecond.HasValue)
        cmd.Append($" -ar {param.AudioSamplesPerSecond} ");
      if (param.AudioChannels.HasValue)
        cmd.Append($" -ac {param.AudioChannels} ");

      cmd.Append(" \"" + outputFilePath + "\" ");

      return cmd.ToString();
    }

    /// <summary>
    /// Throws when there are no layers, or when either codec cannot be resolved. Sets
    /// param.VideoAspect when it is empty, because GetFilters requires an aspect.
    /// </summary>
    static string EncodeVideo(AudiovisualLayer[] layers, string outputFilePath, AudiovisualEncodingParameters param, FFmpegDevices devices, IMediaContext mediaContext)
    {
      var cmd = new StringBuilder();

      if (layers.Length == 0)
        throw new InvalidOperationException("No inputs specified.");

      // Inputs
      cmd.Append(" -y -hide_banner ");
      // Ends up as the longest SourceRange duration among trimmable layers and image layers. A
      // value of zero suppresses -t.
      var duration = TimeSpan.Zero;

      foreach (var layer in layers)
      {
        var fileInfo = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);

        if (TryGetStreamRange(layer, out var inputStreamRange, out var trimRange, out var audioTrimRange, fileInfo))
        {
          // Seeks each trimmable input to a pre-roll point before its range. The trim filters in
          // GetFilters then cut relative to this point.
          cmd.Append($" -ss {inputStreamRange.Begin.TotalSeconds:0.###} ");
          if (layer.SourceRange.Duration > duration)
            duration = layer.SourceRange.Duration;
        }

        if (layers.Length == 1 && layer.Type == AudiovisualLayerType.Image)
        {
          // A lone still image is read at the requested frame rate, or at FrameRates.Ntsc when
          // none is set.
          var imageFrameRate = (float)(param.VideoFramesPerSecond ?? FrameRates.Ntsc).Quotient;
          cmd.Append($" -framerate {imageFrameRate:0.######} ");
          if (layer.SourceRange.Duration > duration)
            duration = layer.SourceRange.Duration;
        }

        if (layer.Type == AudiovisualLayerType.Image && layer.SourceRange.Duration > duration)
          duration = layer.SourceRange.Duration;

        if (TryGetInputHwAccelArg(layer.Type, devices, out var argStr))
          cmd.Append(argStr);

        cmd.Append(" -i \"" + layer.SourcePath + "\" ");
      }

      // Find a single-state video layer that can serve as the vBase layer
      var videoBaseLayer = layers.FirstOrDefault(l => l.HasVideo && l.States.Count == 1 && (!l.States[0].Duration.HasValue || l.States[0].Duration == duration) && TryGetScaleFilter(l.States[0], mediaContext.AudiovisualProbe.GetMediaInfo(l.SourcePath), out var _));

      // With no explicit aspect, the output takes the base source's display aspect and falls back
      // to its stored aspect.
      if (param.VideoAspect == Aspect.Empty && videoBaseLayer != null)
      {
        var fileInfo = mediaContext.AudiovisualProbe.GetMediaInfo(videoBaseLayer.SourcePath);
        param.VideoAspect = fileInfo.VideoStream.DisplayAspect ?? fileInfo.VideoStream.Aspect;
      }

      // If no video, then generate a black background.
      if (videoBaseLayer == null)
      {
        if (param.VideoAspect == Aspect.Empty)
          param.VideoAspect = Constants.CanvasAspectDefault;
        var outSize = param.GetDefaultResolution();
        cmd.Append($" -f lavfi -i color=c=black:s={outSize.Width}x{outSize.Height} ");
        videoBaseLayer = new AudiovisualLayer(null, new TimeRange(TimeSpan.Zero, duration), AudiovisualLayerType.Color);
      }

      // If no audio exists, then create silence
      var audioLayer = layers.FirstOrDefault(l => l.HasAudio);

      // The silent input sits after the black input when both are added, and GetFilters computes
      // its index the same way.
      if (audioLayer == null)
      {
        cmd.Append(" -f lavfi -i anullsrc ");
        audioLayer = new AudiovisualLayer(null, new TimeRange(TimeSpan.Zero, duration), AudiovisualLayerType.Audio);
      }

      var filters = GetFilters(layers, videoBaseLayer, audioLayer, duration, param, out var audioOutput, out var videoOutput, mediaContext);
      cmd.Append(" -filter_complex \"" + filters + "\" ");

      if (videoOutput != null)
        cmd.Append(" -map \"" + videoOutput + "\" ");
      if (audioOutput != null)
        cmd.Append(" -map \"" + audioOutput + "\" ");

      if (duration > TimeSpan.Zero)
        cmd.Append($" -t {duration.TotalSeconds:0.###} ");

      // Codecs are resolved only after the filter graph is built, so an unsupported codec still
      // fails before any output options are appended.
      if (!TryGetCodecParams(param, devices, out var vcodec, out var acodec))
        throw new Exception("Unsupported audio/video encoding.");

      if (param.AudioSamplesPerSecond.HasValue)
        cmd.Append($" -ar {param.AudioSamplesPerSecond}");

      if (param.AudioChannels.HasValue)
        cmd.Append($" -ac {param.AudioChannels}");

      if (param.VideoBitsPerSecond.HasValue)
        cmd.Append($" -b:v {param.VideoBitsPerSecond} ");

      if (param.AudioBitsPerSecond.HasValue)
        cmd.Append($" -b:a {param.AudioBitsPerSecond} ");

      cmd.Append(" -c:v " + vcodec + " -preset fast ");
      cmd.Append(" -c:a " + acodec + " ");

      // Forces 8-bit 4:2:0 output whatever the source pixel format is.
      cmd.Append(" -pix_fmt yuv420p ");

      // Writes HEVC streams with the hvc1 sample entry tag instead of FFmpeg's default tag.
      if (param.VideoEncoding == VideoCodec.Hevc)
        cmd.Append(" -tag:v hvc1 ");

      cmd.Append(" \"" + outputFilePath + "\" ");

      return cmd.ToString();
    }

    /// <summary>
    /// Builds the graph in passes. Per-layer trimming and rate filters feed [v{i}] and [a{i}]. A
    /// split gives one copy per drawable state, each scaled to [v{i}-{j}]. [vBase] then receives
    /// the canvas, and time-gated overlays chain [vo{i}-{j}] labels. audioOutput and videoOutput
    /// receive the labels EncodeVideo should map.
    /// </summary>
    static string GetFilters(AudiovisualLayer[] layers, AudiovisualLayer videoBaseLayer, AudiovisualLayer audioLayer, TimeSpan totalDuration, AudiovisualEncodingParameters param, out string audioOutput, out string videoOutput, IMediaContext mediaContext)
    {
      var filters = new List<string>();
      audioOutput = null;
      videoOutput = null;

      var videoBaseStart = "[vBase]";

      if (param.VideoAspect == Aspect.Empty)
        throw new Exception("No aspect ratio set for output.");

      // The canvas size comes from VideoAspect through GetDefaultResolution, which is why an empty
      // aspect is rejected above.
      var outputSize = param.GetDefaultResolution();
      var canvasWindow = new ExtentI(outputSize.Width, outputSize.Height);

      // i must equal the FFmpeg input index, so it is incremented before any skip, matching the
      // one input per layer added by EncodeVideo.
      var i = -1;
      foreach (var layer in layers)
      {
        i++;
        if (layer.States.Count == 0)
          continue; // Skip empty layers

        var layerSource = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);

        var isSourceVideoVisible = layer.HasVideoOrImage && layer.States.Any(s => !s.IsVideoHidden);

        // False for image layers, which are then neither trimmed nor re-timed.
        var hasInputStreamRange = TryGetStreamRange(layer, out var _, out var videoSourceTrimRange, out var audioSourceTrimRange, layerSource);

        // Create an output label for the video layer, passing the stream through
        // when no trimming or reframing is necessary.
        if (isSourceVideoVisible)
        {
          var videoFilters = new List<string>();
          if (hasInputStreamRange)
          {
            // Example: a seek to 15 s with a trim of 10 to 25 yields source time 25 to 40. setpts
            // then restarts timestamps at zero.
            videoFilters.Add($"trim={videoSourceTrimRange.Begin.TotalSeconds:0.###}:{videoSourceTrimRange.End.TotalSeconds:0.###}");
            videoFilters.Add("setpts=PTS-STARTPTS");
          }

          if (param.VideoFramesPerSecond != null)
            videoFilters.Add($"fps='fps={param.VideoFramesPerSecond}'");

          // The null passthrough guarantees a [v{i}] label exists for the split pass even when no
          // filtering is needed.
          if (videoFilters.Count == 0)
            videoFilters.Add("null");
          filters.Add($"[{i}:v] {videoFilters.Join(", ")} [v{i}]");
        }

        // If a filter for trimming or sampling is necessary, then create an
        // output label for the audio layer.
        if (layer.HasAudio)
        {
          var audioFilters = new List<string>();
          if (hasInputStreamRange)
          {
            audioFilters.Add($"atrim={audioSourceTrimRange.Begin.TotalSeconds:0.###}:{audioSourceTrimRange.End.TotalSeconds:0.###}");
            audioFilters.Add("asetpts=PTS-STARTPTS");
          }

          if (param.AudioSamplesPerSecond != null)
            audioFilters.Add($"aresample={param.AudioSamplesPerSecond}");

          // An audio label is created only when a filter is needed. audioOutput keeps the first
          // such label, so only one audio stream is mapped.
          if (audioFilters.Count > 0)
          {
            var label = $"[a{i}]";
            filters.Add($"[{i}:a] {audioFilters.Join(", ")} {label}");
            if (audioOutput == null)
              audioOutput = label;
          }
        }
      }

      // If more than one layer will be composed, then handle the video "overlay" filters.

      i = -1;
      foreach (var layer in layers)
      {
        var stateIndex = -1;
        i++;

        if (layer.States.Count == 0) continue; // Not valid
        if (!layer.HasVideoOrImage) continue; // Not valid

        var layerSource = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);
        if (layer.States.Where(s => !s.IsVideoHidden).ToReadOnly().Count == 0) continue; // Nothing to show

        // The base layer needs one extra split copy for the full-canvas [vBase] output.
        var stateCount = layer.States.Count;
        if (layer == videoBaseLayer)
          stateCount++;

        var splitOutput = $"[v{i}]";
        var splitOutputs = new List<string>();
        // A split copy is made only for states whose scale filter succeeds, meaning non-empty
        // bounds and not hidden. The padded call below uses the same test, so every [vs] label
        // gets exactly one consumer.
        foreach (var s in layer.States)
        {
          stateIndex++;
          if (TryGetScaleFilter(s, layerSource, out var scaleFilter))
          {
            var splitStateOutput = $"[vs{i}-{stateIndex}]";
            splitOutputs.Add(splitStateOutput);
          }
        }

        if (layer == videoBaseLayer)
        {
          var splitStateOutput = $"[vs{i}-{stateIndex + 1}]";
          splitOutputs.Add(splitStateOutput);
        }

        // Example: a base layer 0 with two drawable states gives "[v0] split=3
        // [vs0-0][vs0-1][vs0-2]".
        filters.Add($"{splitOutput} split={splitOutputs.Count} {splitOutputs.Join("")}");

        stateIndex = -1;
        foreach (var s in layer.States)
        {
          stateIndex++;
          var bounds = canvasWindow;
          if (TryGetScaleFilter(s, bounds, layerSource, out var scaleFilter))
            filters.Add($"[vs{i}-{stateIndex}] {scaleFilter} [v{i}-{stateIndex}]");
        }

        if (layer == videoBaseLayer)
        {
          // Output the scaled base layer to [vBase]
          if (!TryGetScaleFilter(layer.States.FirstOrDefault(), canvasWindow, layerSource, out var scaleFilter))
            throw new Exception("Failed to create base layer scale/pad filter.");

          // stateCount - 1 equals States.Count, the index given to the extra base copy above.
          filters.Add($"[vs{i}-{stateCount - 1}] {scaleFilter} {videoBaseStart}");
        }
      }

      // If we will need an implicit base layer, then translate given input video.
      var implicitBaseLayer = !layers.Contains(videoBaseLayer);
      // The base is implicit only when EncodeVideo substituted the black color layer. That input
      // follows the layer inputs, so its index is layers.Length.
      if (implicitBaseLayer)
      {
        var overlayInput = $"[{layers.Length}:v]";

        var overlayLayerBootstrap = "setpts=PTS-STARTPTS";

        if (param.VideoFramesPerSecond != null)
          overlayLayerBootstrap += $",fps='fps={param.VideoFramesPerSecond}'";

        filters.Add(overlayInput + " " + overlayLayerBootstrap + " " + videoBaseStart);
      }

      // If no audio was encountered as an input layer, then use the extra input
      // for empty sound.
      if (!layers.Contains(audioLayer))
      {
        // Example: two layers plus a black input put the silent input at index 3, giving "3:a".
        var t = layers.Length;
        if (implicitBaseLayer) t++;

        audioOutput = $"{t}:a";
      }

      // Each drawn state overlays onto the previous result. The last label in the chain becomes
      // the mapped video output.
      var lastVideoOutput = videoBaseStart;

      i = -1;
      foreach (var layer in layers)
      {
        var stateIndex = -1;
        var timeOffset = TimeSpan.Zero;
        i++;

        if (layer.States.Count == 0) continue;   // Not valid
        if (!layer.HasVideoOrImage) continue; // Not valid

        foreach (var s in layer.States)
        {
          stateIndex++;

          // Example: a total of 10 s with states lasting 4 s and unspecified gives windows 0 to 4
          // and 4 to 10. An unspecified duration uses up the rest of the output.
          var remainingDuration = totalDuration - timeOffset;
          if (!s.IsVideoHidden && TryGetOverlayFilter(s, timeOffset, remainingDuration, out var filter))
          {
            var currentLayerOutput = $"[v{i}-{stateIndex}]";
            var nextLayerOutput = $"[vo{i}-{stateIndex}]";
            filters.Add(lastVideoOutput + currentLayerOutput + " " + filter + " " + nextLayerOutput);
            lastVideoOutput = nextLayerOutput;
          }

          timeOffset += s.Duration ?? remainingDuration;
        }
      }

      // Output the final base layer to "out"
      videoOutput = lastVideoOutput;

      return filters.Join("; ");
    }

    /// <summary>
    /// Fails for empty bounds, matching the cases where no scaled [v{i}-{j}] label was produced.
    /// </summary>
    static bool TryGetOverlayFilter(AudiovisualLayerState state, TimeSpan offset, TimeSpan remaining, out string filter)
    {
      var bounds = state.Bounds ?? default(ExtentI);
      if (bounds.IsEmpty)
      {
        filter = null;
        return false;
      }

      var duration = state.Duration ?? remaining;
      var start = offset.TotalSeconds;
      var end = offset.TotalSeconds + duration.TotalSeconds;

      // Always start at 0,0 on the base canvas. If cropping occured, then even if the cropped content
      // is offset, we want the cropped position which was made on the source media.
      filter = $"overlay=x=0:y=0:enable='between(t,{start:0.###},{end:0.###})'";

      return true;
    }

    static bool TryGetScaleFilter(AudiovisualLayerState state, IAudiovisualInfo layerSourceInfo, out string filter)
    {
      return TryGetScaleFilter(state, null, layerSourceInfo, out filter);
    }

    /// <summary>
    /// Fails for a null state, empty bounds or hidden video. Without crop, the content is fitted
    /// inside the bounds with its aspect kept. Example: a 4:3 source in 1920x1080 bounds gives
    /// "scale=w=1440:h=1080,setsar=1/1,pad=1920:1080:240:0:color=#00000000" when a canvas is given.
    /// </summary>
    static bool TryGetScaleFilter(AudiovisualLayerState state, ExtentI? padToOutput, IAudiovisualInfo layerSourceInfo, out string filter)
    {
      var bounds = state?.Bounds ?? default(ExtentI);
      if (bounds.IsEmpty || (state?.IsVideoHidden ?? true))
      {
        filter = null;
        return false;
      }

      var scaleForCropAdjust = string.Empty;
      var crop = state.Viewport?.Bounds ?? default(Extent);
      var sourceResolution = layerSourceInfo.VideoStream?.Resolution ?? SizeI.Empty;

      // Return pre-cropped video content if possible, since FFmpeg has a hard time scaling
      // to a specific size. If cropping occurred and then a scale adjustment is needed, then
      // scale *after* cropping. Otherwise, scale the source then adjust to the target bounds.
      if (!crop.IsEmpty && !crop.Size.ToSizeI().IsEquivalent(sourceResolution, Tolerance.Offset(1)))
      {
        scaleForCropAdjust = $"crop={(int)crop.Width}:{(int)crop.Height}:{(int)crop.X}:{(int)crop.Y},";
      }
      else
      {
        // How can we scale the image without distorting the original content? This is used
        // to communicate to the user that the content will be cropped or padded to fit the
        // output.
        var resAspect = layerSourceInfo.VideoStream?.DisplayAspect?.Ratio ?? layerSourceInfo.VideoStream?.Aspect.Ratio;
        // Example: a 2.35 aspect in 1920x1080 bounds gives a height of 817 and a y offset of (1080
        // - 817) / 2 = 131, using integer division.
        if (resAspect > bounds.Aspect.Ratio)
        {
          // Wider than output, calc the above and below region height
          var heightNewF = bounds.Width / resAspect;
          var heightNewI = (int)heightNewF;
          var xOffset = bounds.X;
          var yOffset = bounds.Y + ((bounds.Height - heightNewI) / 2);
          bounds = new ExtentI(xOffset, yOffset, bounds.Width, heightNewI);
        }
        else
        {
          var widthNewF = bounds.Height * resAspect;
          var widthNewI = (int)widthNewF;
          var xOffset = bounds.X + ((bounds.Width - widthNewI) / 2);
          var yOffset = bounds.Y;
          bounds = new ExtentI(xOffset, yOffset, widthNewI, bounds.Height);
        }
      }

      var padFilter = string.Empty;
      // Transparent padding grows the scaled content to the full canvas, with its top-left corner
      // at the fitted bounds offset.
      if (padToOutput != null)
        padFilter = $",pad={padToOutput.Value.Width}:{padToOutput.Value.Height}:{bounds.X}:{bounds.Y}:color=#00000000";

      filter = $"{scaleForCropAdjust}scale=w={bounds.Width}:h={bounds.Height},setsar=1/1{padFilter}";
      return true;
    }

    /// <summary>
    /// The search pattern is passed to -i as is, read at the requested frame rate or
    /// FrameRates.Ntsc, and always encoded as H.264.
    /// </summary>
    static string EncodeImages(string imageSearchPathPattern, string outputFilePath, AudiovisualEncodingParameters param, FFmpegDevices devices)
    {
      var frameRateValue = (param.VideoFramesPerSecond ?? FrameRates.Ntsc).Quotient;
      var afopts = string.Empty;

      // A clone is changed so the caller's encoding stays as it is. The result of the codec lookup
      // is ignored because H.264 always sets vcodec.
      var customParam = param.Clone(false);
      customParam.VideoEncoding = VideoCodec.H264;
      TryGetCodecParams(customParam, devices, out var vcodec, out var _);
      var h264Opts = $" -c:v {vcodec} -preset fast -pix_fmt yuv420p ";
      return $" -y -hide_banner {afopts} -framerate {frameRateValue:0.######} " +
        " -i \"" + imageSearchPathPattern + "\" " + h264Opts + " \"" + outputFilePath + "\" ";
    }

    /// <summary>
    /// Hardware encoders select the vendor-specific H.264 or HEVC encoder, and the generic name is
    /// used otherwise. Returns false when either the video or the audio codec is unknown.
    /// </summary>
    static bool TryGetCodecParams(AudiovisualEncodingParameters p, FFmpegDevices devices, out string vcodec, out string acodec)
    {
      acodec = null;
      vcodec = null;

      switch (p.VideoEncoding)
      {
        case VideoCodec.H264: // h264  mpeg4 libx264
          if (devices.Encoder == FFmpegEncodeDevice.AmdAmf) vcodec = "h264_amf";
          else if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation) vcodec = "h264_mf";
          else if (devices.Encoder == FFmpegEncodeDevice.Nvenc) vcodec = "h264_nvenc";
          else if (devices.Encoder == FFmpegEncodeDevice.IntelQsv) vcodec = "h264_qsv";
          else vcodec = "h264";
          break;
        case VideoCodec.Hevc:  // hevc  libx265
          if (devices.Encoder == FFmpegEncodeDevice.AmdAmf) vcodec = "hevc_amf";
          else if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation) vcodec = "hevc_mf";
          else if (devices.Encoder == FFmpegEncodeDevice.Nvenc) vcodec = "hevc_nvenc";
          else if (devices.Encoder == FFmpegEncodeDevice.IntelQsv) vcodec = "hevc_qsv";
          else vcodec = "hevc";
          break;
        case VideoCodec.Mpeg1: // mpeg1video
          vcodec = "mpeg1video";
          break;
        case VideoCodec.Wmv2:  // wmv2
          vcodec = "wmv2";
          break;
      }

      if (!TryGetAudioCodecParam(p, out acodec, out var _))
        return false;

      return acodec != null && vcodec != null;
    }

    /// <summary>
    /// containerFormat is set only for AAC. Other codecs leave it null and return true, and an
    /// unknown codec returns false.
    /// </summary>
    static bool TryGetAudioCodecParam(AudiovisualEncodingParameters p, out string acodec, out string containerFormat)
    {
      acodec = null;
      containerFormat = null;

      switch (p.AudioEncoding)
      {
        case AudioCodec.Aac:  // aac
          acodec = "aac";
          containerFormat = "mp4";
          break;
        case AudioCodec.Mp2:  // mp2
          acodec = "mp2";
          break;
        case AudioCodec.Wmav2: // wmav2
          acodec = "wmav2";
          break;
        case AudioCodec.PcmS16le: // pcm_s16le
          acodec = "pcm_s16le";
          break;
      }

      return acodec != null;
    }

    /// <summary>
    /// Example: a range of 25 to 40 s in a 42 s file gives a pre-roll of 10 and a post-roll of 2.
    /// That yields a stream seek of 15 to 40, a video trim of 10 to 25 and an audio trim of 10 to
    /// 27.
    /// </summary>
    static bool TryGetStreamRange(AudiovisualLayer layer, out TimeRange streamRange, out TimeRange videoTrimRange, out TimeRange audioTrimRange, IAudiovisualInfo layerSourceInfo)
    {
      if (layer.Type == AudiovisualLayerType.Image)
      {
        streamRange = TimeRange.Empty;
        videoTrimRange = TimeRange.Empty;
        audioTrimRange = TimeRange.Empty;
        return false;
      }

      var range = layer.SourceRange;
      var fileRange = new TimeRange(TimeSpan.Zero, layerSourceInfo.Duration);

      // The pre-roll is clamped so the seek point never falls before the start of the file.
      var roundUpPre = TimeSpan.FromSeconds(10);
      if (range.Begin < roundUpPre)
        roundUpPre = range.Begin;
      var roundUpPost = TimeSpan.FromSeconds(3);
      // The post-roll is clamped to the end of the file, and it lengthens only the audio trim.
      if (range.End + roundUpPost > fileRange.End)
        roundUpPost = fileRange.End - range.End;

      videoTrimRange = new TimeRange(roundUpPre, roundUpPre + range.Duration);
      audioTrimRange = new TimeRange(roundUpPre, roundUpPre + range.Duration + roundUpPost);
      streamRange = new TimeRange(range.Begin - roundUpPre, range.End);
      return true;
    }
  }
}
