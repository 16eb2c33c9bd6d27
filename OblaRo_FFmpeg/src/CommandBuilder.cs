/*
 * Turns encoder parameters into one argument string for the FFmpeg command-line tool. Serialize
 * picks a builder by task: stream-copy concatenation, single-layer audio export, image-sequence
 * encoding, or multi-layer video composition. For video, EncodeVideo emits one input per layer
 * that has a source path, then adds a black canvas and/or silent audio source when no layer can
 * supply them. GetFilters then builds a filter graph whose input indices must follow that same
 * input order. The shared helpers map codec and device settings to encoder names and work out seek
 * and trim ranges for each layer.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using System.Text;

namespace OblaRo.Media;

/// <summary>
/// Perform command-line non-interactive work using the encoder process.
/// </summary>
internal partial class CommandBuilder
{
	/// <summary>
	/// Serialize object to command-line arguments
	/// </summary>
	/// <returns>String serialization if successful, null if invalid task request.</returns>
	internal static string Serialize(FFmpegAudiovisualEncoder.EngineParameters engineParameters, IMediaContext mediaContext)
	{
		// The output path is checked before the task switch, so every task, including ones with no
		// builder, throws when no output file is set. Tasks not listed in the switch return null.
		var p = engineParameters;
		string outputFilePath = p.OutputFile?.Path ?? throw new ArgumentException("No output path specified.");
		switch (p.Task)
		{
			case FFmpegAudiovisualEncoder.FFmpegTask.Concatenate:
				// Only the first input path is used, and it names the concat list file, not a
				// media file.
				return Concatenate(p.InputPaths.FirstOrDefault() ?? throw new ArgumentException("No input path specified."), outputFilePath);
			case FFmpegAudiovisualEncoder.FFmpegTask.EncodeAudio:
				// Only the first layer is encoded; any further layers are ignored.
				return EncodeAudio(p.Layers.FirstOrDefault() ?? throw new ArgumentException("No layers specified."), outputFilePath, p.ConversionOptions);
			case FFmpegAudiovisualEncoder.FFmpegTask.EncodeVideo:
				return EncodeVideo(p.Layers, outputFilePath, p.ConversionOptions, p.Devices, mediaContext);
			case FFmpegAudiovisualEncoder.FFmpegTask.EncodeImages:
				// InputPaths[0] throws if the list is empty, unlike the FirstOrDefault checks
				// above.
				return EncodeImages(p.InputPaths[0], outputFilePath, p.ConversionOptions, p.Devices);
	   }
		return null;
	}

	#region Concatenate

	/// <summary>
	/// Arguments to concatenate videos as a simple file copy using the 
	/// specified concatenation definition file.
	/// </summary>
	private static string Concatenate(string concatFilePath, string outPath)
	{
		StringBuilder sb = new StringBuilder();
		// The concat demuxer reads the list file; "-safe 0" lets that list refer to paths that the
		// demuxer would otherwise reject.
		sb.AppendFormat(" -f concat -safe 0 -i \"{0}\" ", concatFilePath);
		// "-c copy" copies streams without re-encoding, so the inputs need matching codecs for the
		// result to play.
		sb.AppendFormat(" -c copy \"{0}\" ", outPath);
		return sb.ToString();
	}

	#endregion Concatenate

	#region EncodeAudio

	/// <summary>
	/// Get arguments to encode audio to the specified file path.
	/// </summary>
	private static string EncodeAudio(AudiovisualLayer layer, string outputFilePath,
		AudiovisualEncodingParameters param)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append(" -y -hide_banner ");
		// "-ss" before "-i" seeks the input. A begin of 5 s with a 12 s duration gives `-ss "5" -i
		// ... -t 12`.
		if (layer.SourceRange.Begin > TimeSpan.Zero)
			sb.Append($" -ss \"{layer.SourceRange.Begin.TotalSeconds.ToStringInvariant()}\" ");
		sb.Append($" -i \"{layer.SourcePath}\" ");
		// The trailing "?" makes the mapping optional, so a source with no audio stream does not
		// abort the run.
		sb.Append(" -map 0:a:0? ");
		sb.Append($" -t {layer.SourceRange.Duration.TotalSeconds.ToStringInvariant()} ");
		// With an unsupported codec no "-c:a" is written, and the tool picks an encoder from the
		// output extension. Only AAC sets a container, forcing "-f mp4".
		if (TryGetAudioCodecParam(param, out string codec, out string containerFormat))
		{
			if (!string.IsNullOrEmpty(containerFormat))
				sb.Append($" -f {containerFormat} ");
			sb.Append($" -c:a {codec} ");
		}
		if (param.AudioBitsPerSecond.HasValue)
			sb.Append($" -b:a {param.AudioBitsPerSecond} ");
		if (param.AudioSamplesPerSecond.HasValue)
			sb.Append($" -ar {param.AudioSamplesPerSecond} ");
		if (param.AudioChannels.HasValue)
			sb.Append($" -ac {param.AudioChannels} ");
		sb.Append($" \"{outputFilePath}\" ");
		return sb.ToString();
	}

	#endregion EncodeAudio

	/// <summary>
	/// Builds a composition command: inputs in layer order, optional canvas and silence inputs,
	/// then a filter graph, stream maps, duration and encoder options. It changes param.VideoAspect
	/// on the caller's object, and GetFilters relies on that value being set.
	/// </summary>
	private static string EncodeVideo(IReadOnlyList<AudiovisualLayer> layers, string outputFilePath,
		AudiovisualEncodingParameters param, FFmpegDevices devices, IMediaContext mediaContext)
	{
		StringBuilder sb = new StringBuilder();
		if (layers.Count == 0)
			throw new InvalidOperationException("No inputs specified.");
		sb.Append(" -y -hide_banner ");

		// Gennerate input arguments per layer
		TimeSpan duration = TimeSpan.Zero;
		// The order of "-i" arguments here sets the input indices that GetFilters uses. A layer
		// without a source path adds no input.
		foreach (AudiovisualLayer item in layers)
		{
			if (item.SourcePath != null)
			{
				IAudiovisualInfo layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(item.SourcePath);
				// The seek point is the stream range begin, which can sit up to 10 s before the
				// requested start. The trim filter in GetFilters removes that lead-in. Duration
				// becomes the longest source range among non-image layers.
				if (TryGetStreamRange(item, out TimeRange streamRange, out var videoTrimRange, out var audioTrimRange, layerSourceInfo))
				{
					sb.Append($" -ss {streamRange.Begin.TotalSeconds.ToStringInvariant("0.###")} ");
					if (item.SourceRange.Duration > duration)
						duration = item.SourceRange.Duration;
				}
				// A lone image layer is read as a looping frame source at the output rate, or the
				// Ntsc rate when no rate is set.
				if (layers.Count == 1 && item.Type == AudiovisualLayerType.Image)
				{
					float framerate = param.VideoFramesPerSecond?.Quotient ?? FrameRates.Ntsc.Quotient;
					sb.Append($" -framerate {framerate.ToStringInvariant("0.######")} ");
					if (item.SourceRange.Duration > duration)
						duration = item.SourceRange.Duration;
				}
				if (item.Type == AudiovisualLayerType.Image && item.SourceRange.Duration > duration)
					duration = item.SourceRange.Duration;
				// Hardware-decoding options must come before the "-i" they apply to.
				if (TryGetInputHwAccelArg(item.Type, devices, out var inputArg))
					sb.Append(inputArg);
				sb.Append($" -i \"{item.SourcePath}\" ");
			}
		}
		// Generate input arguments for base visual canvas
		AudiovisualLayer videoBaseLayer = layers.FirstOrDefault(l =>
			l.HasVideo && l.States.Count == 1 && (l.States[0].Duration ?? duration) == duration &&
			l.SourcePath != null && TryGetScaleFilter(l.States[0], mediaContext.AudiovisualProbe.GetMediaInfo(l.SourcePath), out _));
		if (param.VideoAspect == Spatial.Aspect.Empty)
		{
			string firstLayerPath = videoBaseLayer?.SourcePath;
			if (firstLayerPath != null)
			{
				IAudiovisualInfo layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(firstLayerPath);
				// When no aspect was requested, it comes from the base layer's display aspect,
				// then its stored aspect. Otherwise the aspect stays empty.
				param.VideoAspect = layerSourceInfo.VideoStream?.DisplayAspect ?? layerSourceInfo.VideoStream?.Aspect ?? param.VideoAspect;
			}
		}
		// Without a usable base layer, a black colour source at the default resolution becomes the
		// next input. A placeholder layer stands in for it; it is not in the layer list, and
		// GetFilters uses that to detect the case.
		if (videoBaseLayer == null)
		{
			if (param.VideoAspect == Spatial.Aspect.Empty)
				param.VideoAspect = Constants.CanvasAspectDefault;
			Spatial.SizeI defaultResolution = param.GetDefaultResolution();
			sb.Append($" -f lavfi -i color=c=black:s={defaultResolution.Width}x{defaultResolution.Height} ");
			videoBaseLayer = new AudiovisualLayer(new TimeRange(TimeSpan.Zero, duration), AudiovisualLayerType.VideoOnly);
		}

		// Generate input arguments for the base audio layer
		AudiovisualLayer audioLayer = layers.FirstOrDefault(l => l.HasAudio);
		// The "anullsrc" input comes after any colour source, which is why GetFilters bumps the
		// silent-audio index when both exist.
		if (audioLayer == null)
		{
			// Add silent audio track
			sb.Append($" -f lavfi -i anullsrc ");
			audioLayer = new AudiovisualLayer(new TimeRange(TimeSpan.Zero, duration),
				AudiovisualLayerType.AudioOnly) { };
		}

		// GetFilters returns the final video label and the audio label to map. A null label means
		// no "-map" for that stream.
		sb.Append($" -filter_complex \"{GetFilters(layers, videoBaseLayer, audioLayer, duration, param, out var audioOutput,
			out var videoOutput, mediaContext)}\" ");
		if (videoOutput != null)
			sb.Append($" -map \"{videoOutput}\" ");
		if (audioOutput != null)
			sb.Append($" -map \"{audioOutput}\" ");
		if (duration > TimeSpan.Zero)
			sb.Append($" -t {duration.TotalSeconds.ToStringInvariant("0.###")} ");
		// Fails when either the video or the audio codec has no encoder mapping, for example
		// MPEG-1 video paired with an unsupported audio codec.
		if (!TryGetCodecParams(param, devices, out var vcodec, out var acodec))
			throw new Exception("Unsupported audio/video encoding.");
		if (param.AudioSamplesPerSecond != null)
			sb.Append($" -ar {param.AudioSamplesPerSecond}");
		if (param.AudioChannels != null)
			sb.Append($" -ac {param.AudioChannels}");
		if (param.VideoBitsPerSecond != null)
			sb.Append($" -b:v {param.VideoBitsPerSecond} ");
		if (param.AudioBitsPerSecond != null)
			sb.Append($" -b:a {param.AudioBitsPerSecond} ");
		sb.Append($" -c:v {vcodec} -preset fast ");
		sb.Append($" -c:a {acodec} ");
		sb.Append(" -pix_fmt yuv420p ");
		// The "hvc1" tag marks the HEVC track with that sample entry name in MP4-family
		// containers, which some players need.
		if (param.VideoEncoding == VideoCodec.H265)
			sb.Append(" -tag:v hvc1 ");
		sb.Append($" \"{outputFilePath}\" ");
		return sb.ToString();
	}

	/// <summary>
	/// Builds the filter graph in four stages: per-layer trim/rate chains, per-state split and
	/// scale, base canvas and silence wiring, then a chain of overlays. The index variable counts
	/// every layer, while inputIndex counts only layers with a source path. Labels use the former
	/// and stream references the latter.
	/// </summary>
	private static string GetFilters(IReadOnlyList<AudiovisualLayer> layers, AudiovisualLayer videoBaseLayer,
		AudiovisualLayer audioLayer, TimeSpan totalDuration, AudiovisualEncodingParameters param, out string audioOutput,
		out string videoOutput, IMediaContext mediaContext)
	{
		List<string> commandSegments = new List<string>();

		// Pre-process strings to scale and presently the preparatory labels to combine them.
		audioOutput = null;
		videoOutput = null;

		// Generate video scale filters per layer and state
		string videoBaseOutput = "[vBase]";

		// EncodeVideo fills the aspect before calling, so an empty aspect here means no source or
		// default supplied one.
		if (param.VideoAspect == Spatial.Aspect.Empty)
			throw new Exception("No aspect ratio set for output.");
		Spatial.SizeI defaultResolution = param.GetDefaultResolution();
		Spatial.ExtentI outputExtent = new Spatial.ExtentI(defaultResolution.Width, defaultResolution.Height);
		int index = -1;
		int inputIndex = -1;
		foreach (AudiovisualLayer item in layers)
		{
			index++;
			if (item.SourcePath != null)
				inputIndex++;
			// Layers without a source path still advance index, so later labels stay tied to the
			// layer position.
			if (item.States.Count == 0 || item.SourcePath == null)
				continue;
			IAudiovisualInfo layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(item.SourcePath);

			// Media trim/time-warp filters
			bool hasNonHideStates = item.HasVideoOrImage && item.States.Any(s => !s.IsVideoHidden);
			// The stream range is discarded here. Only the trim ranges, relative to the
			// already-seeked input, are used.
			bool hasStreamRange = TryGetStreamRange(item, out var _, out var videoTrimRange,
				out var audioTrimRange, layerSourceInfo);
			if (hasNonHideStates)
			{
				List<string> filterList = new List<string>();
				if (hasStreamRange)
				{
					filterList.Add($"trim={videoTrimRange.Begin.TotalSeconds.ToStringInvariant("0.###")}:" +
						$"{videoTrimRange.End.TotalSeconds.ToStringInvariant("0.###")}");
					// setpts resets timestamps to start at zero after trimming, so the overlay
					// timing below counts from the output start.
					filterList.Add($"setpts=PTS-STARTPTS");
				}
				if (param.VideoFramesPerSecond != null)
					filterList.Add($"fps='fps={param.VideoFramesPerSecond}'");
				// With nothing to trim or reframe, the stream passes through so [v{index}] exists
				// for the split below.
				if (filterList.Count == 0)
					filterList.Add("null");
				commandSegments.Add($"[{inputIndex}:v] {filterList.Join(", ")} [v{index}]");
			}
			if (item.HasAudio)
			{
				List<string> filterList = new List<string>();
				if (hasStreamRange)
				{
					filterList.Add($"atrim={audioTrimRange.Begin.TotalSeconds.ToStringInvariant("0.###")}:" +
						$"{audioTrimRange.End.TotalSeconds.ToStringInvariant("0.###")}");
					filterList.Add($"asetpts=PTS-STARTPTS");
				}
				if (param.AudioSamplesPerSecond != null)
					filterList.Add($"aresample={param.AudioSamplesPerSecond}");
				// When neither trimming nor resampling applies, no audio label is made.
				// audioOutput then stays null unless the silent input below sets it.
				if (filterList.Count > 0)
				{
					string mediaOutputLabel = $"[a{index}]";
					commandSegments.Add($"[{inputIndex}:a] {filterList.Join(", ")} {mediaOutputLabel}");
					if (audioOutput == null)
						audioOutput = mediaOutputLabel;
				}
			}
		}
		index = -1;
		foreach (AudiovisualLayer item in layers)
		{
			int state = -1;
			index++;
			if (item.States.Count == 0 || !item.HasVideoOrImage)
				continue;

			string sourcePath = item.SourcePath;
			if (sourcePath == null)
				continue;

			IAudiovisualInfo layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(sourcePath);
			var visibleStates = item.States.Where(s => !s.IsVideoHidden).ToReadOnly();
			if (visibleStates.Count == 0)
				continue;

			// The base layer gets one extra split branch, used for the canvas. That branch's label
			// index equals States.Count, matching splitCount - 1 used below.
			int splitCount = item.States.Count;
			if (item == videoBaseLayer)
				++splitCount;
			// Process scales
			string splitOutputLabel = $"[v{index}]";
			List<string> splitOutputSplitList = new List<string>();
			// Only states that yield a scale filter get a split output. The same test decides
			// which branches are scaled in the next loop.
			foreach (AudiovisualLayerState s in item.States)
			{
				++state;
				if (TryGetScaleFilter(s, layerSourceInfo, out var scaleFilter))
					splitOutputSplitList.Add($"[vs{index}-{state}]");
			}
			if (item == videoBaseLayer)
				splitOutputSplitList.Add($"[vs{index}-{state + 1}]");
			commandSegments.Add($"{splitOutputLabel} split={splitOutputSplitList.Count} " +
				$"{splitOutputSplitList.Join("")}");
			state = -1;
			foreach (AudiovisualLayerState s in item.States)
			{
				++state;
				// These branches are scaled and then padded to the full output size, so each
				// overlay can be placed at 0,0.
				if (TryGetScaleFilter(s, outputExtent, layerSourceInfo, out var scaleFilter))
				{
					commandSegments.Add($"[vs{index}-{state}] {scaleFilter} [v{index}-{state}]");
				}
			}
			if (item == videoBaseLayer)
			{
				// Video out
				if (!TryGetScaleFilter(item.States.FirstOrDefault(), outputExtent, layerSourceInfo, out var videoScaleFilter))
					throw new Exception("Failed to create base layer scale/pad filter.");
				commandSegments.Add($"[vs{index}-{splitCount - 1}] {videoScaleFilter} {videoBaseOutput}");
			}
		}

		// Handle discrete base video layer (e.g. if it doesn't share an input)
		int inputCount = layers.Count(l => l.SourcePath != null);
		// A placeholder base layer means the colour source was added. Its input index equals the
		// number of layers with a source path.
		bool useDistinctBaseLayer = !layers.Contains(videoBaseLayer);
		if (useDistinctBaseLayer)
		{
			// Blank clip for base (if not present)

			string layerPath = $"[{inputCount}:v]";
			string filter = $"setpts=PTS-STARTPTS";
			if (param.VideoFramesPerSecond != null)
				filter += $",fps='fps={param.VideoFramesPerSecond}'";
			commandSegments.Add($"{layerPath} {filter} {videoBaseOutput}");
		}
		if (!layers.Contains(audioLayer))
		{
			// Silent audio for base
			int index2 = inputCount;
			if (useDistinctBaseLayer) // ensure we don't match the above input
				++index2;
			// The silent source is referenced as a plain stream specifier ("N:a"), not a graph
			// label. EncodeVideo quotes it for "-map".
			audioOutput = $"{index2}:a";
		}

		// Combine videos
		string currentVideoLabel = videoBaseOutput;
		index = -1;
		foreach (AudiovisualLayer item in layers)
		{
			int state = -1;
			TimeSpan offset = TimeSpan.Zero;
			++index;
			if (item.States.Count == 0 || !item.HasVideoOrImage)
				continue;
			// States run back to back. Total 10 s with state durations 4 s and unset gives enable
			// windows 0–4 and 4–10.
			foreach (AudiovisualLayerState s in item.States)
			{
				state++;
				TimeSpan remaining = totalDuration - offset;
				if (TryGetOverlayFilter(s, offset, remaining, out string overlayFilter))
				{
					string inputLabel = $"[v{index}-{state}]";
					string outputLabel = $"[vo{index}-{state}]";
					commandSegments.Add($"{currentVideoLabel}{inputLabel} {overlayFilter} {outputLabel}");
					currentVideoLabel = outputLabel;
				}
				// Offsets advance even for states that produced no overlay, so later states keep
				// their slot in time.
				offset += s.Duration ?? remaining;
			}
		}
		// With no overlays, the output is [vBase] itself.
		videoOutput = currentVideoLabel;
		return commandSegments.Join("; ");
	}

	// Add overlay filter based on duration of pass.
	private static bool TryGetOverlayFilter(AudiovisualLayerState state, TimeSpan offset,
		TimeSpan remaining, out string filter)
	{
		// A state with no bounds gets no overlay. Position comes from the padding in the scale
		// filter, so x and y stay at 0.
		Spatial.ExtentI bounds = state.Bounds ?? default(Spatial.ExtentI);
		if (bounds.IsEmpty)
		{
			filter = string.Empty;
			return false;
		}
		TimeSpan duration = state.Duration ?? remaining;
		double offsetMin = offset.TotalSeconds;
		double offsetMax = offset.TotalSeconds + duration.TotalSeconds;
		filter = $"overlay=x=0:y=0:enable='" +
			$"between(t,{offsetMin.ToStringInvariant("0.###")},{offsetMax.ToStringInvariant("0.###")})'";
		return true;
	}

	private static bool TryGetScaleFilter(AudiovisualLayerState state, IAudiovisualInfo layerSourceInfo, out string filter)
	{
		return TryGetScaleFilter(state, null, layerSourceInfo, out filter);
	}
	/// <summary>
	/// Produces crop, scale, square-pixel and optional pad steps for one state. It returns false
	/// for a null or hidden state and for empty bounds.
	/// </summary>
	private static bool TryGetScaleFilter(AudiovisualLayerState state, Spatial.ExtentI? padToOutput, IAudiovisualInfo layerSourceInfo, out string filter)
	{
		Spatial.ExtentI scaleBounds = state?.Bounds ?? default(Spatial.ExtentI);
		if (scaleBounds.IsEmpty || state?.IsVideoHidden != false)
		{
			filter = string.Empty;
			return false;
		}

		string crop = string.Empty;
		var viewport = state.Viewport?.Bounds ?? default(Spatial.Extent);
		var mediaFrameSize = layerSourceInfo.VideoStream?.Resolution ?? Spatial.SizeI.Empty;
		// A viewport that differs from the frame size by more than one pixel crops to that region.
		// The bounds are then used as given, with no aspect fitting.
		if (!viewport.IsEmpty && !viewport.Size.ToSizeI().IsEquivalent(mediaFrameSize, Tolerance.Offset(1)))
		{
			crop = $"crop={(int)viewport.Width}:{(int)viewport.Height}:{(int)viewport.X}:{(int)viewport.Y},";
		}
		else
		{
			// Crop layer bounds to proper aspect
			float mediaAspect = layerSourceInfo.VideoStream?.DisplayAspect?.Ratio ?? layerSourceInfo.VideoStream?.Aspect.Ratio ?? 1;
			// Fits the media inside the bounds and centres it. For 1920x1080 bounds with 4:3
			// media, width becomes 1440 and x moves by 240. With 2:1 media, height becomes 960 and
			// y moves by 60.
			if (mediaAspect > scaleBounds.Aspect.Ratio)
			{
				int width = scaleBounds.Width;
				int height = (int)(scaleBounds.Width / mediaAspect);
				int x = scaleBounds.X;
				int y = scaleBounds.Y + ((scaleBounds.Height - height) / 2);
				scaleBounds = new Spatial.ExtentI(x, y, width, height);
			}
			else
			{
				int width = (int)(scaleBounds.Height * mediaAspect);
				int height = scaleBounds.Height;
				int x = scaleBounds.X + ((scaleBounds.Width - width) / 2);
				int y = scaleBounds.Y;
				scaleBounds = new Spatial.ExtentI(x, y, width, height);

			}
		}

		// Scale to bounds
		// Note: PAD (padding) preserves layer scaling, but ensures the result is a particular size.
		// This is used to match the clip to the target output.
		string pad = string.Empty;
		if (padToOutput != null)
			pad = $",pad={padToOutput.Value.Width}:{padToOutput.Value.Height}:{scaleBounds.X}:{scaleBounds.Y}:color=#00000000";
		filter = $"{crop}scale=w={scaleBounds.Width}:h={scaleBounds.Height},setsar=1/1{pad}";
		return true;
	}

	#region EncodeImages
	/// <summary>
	/// Get arguments to encode images to video.
	/// </summary>
	private static string EncodeImages(string imageSearchPathPattern, string outputFilePath,
		AudiovisualEncodingParameters param, FFmpegDevices devices)
	{
		/*
		 * Format Reference: https://trac.ffmpeg.org/wiki/Slideshow
		 */
		float framerate = param.VideoFramesPerSecond?.Quotient ?? FrameRates.Ntsc.Quotient;
		// The parameters are copied so that forcing H.264 does not change the caller's settings.
		AudiovisualEncodingParameters imageParam = ((CopyableObject<AudiovisualEncodingParameters>)param).Clone(false);
		imageParam.VideoEncoding = VideoCodec.H264;
		string audio = string.Empty; // No audio support on input
		// The audio codec is looked up only as part of the combined lookup. The command has no
		// audio options, and the result of the lookup is not checked.
		TryGetCodecParams(imageParam, devices, out string vcodec, out string acodec);
		string video = " -c:v " + vcodec + " -preset fast -pix_fmt yuv420p ";
		return $" -y -hide_banner {audio} -framerate {framerate.ToStringInvariant("0.######")} " +
			$" -i \"{imageSearchPathPattern}\" {video} \"{outputFilePath}\" ";
	}
	#endregion EncodeImages

	#region Shared

	/// <summary> TryGet conversion arguments based on container file extension and <see cref="Conversion"/> </summary>
	private static bool TryGetCodecParams(AudiovisualEncodingParameters p,
		FFmpegDevices devices, out string vcodec, out string acodec)
	{
		// Maps the video codec and encoder device to a named encoder. The software names apply
		// when no listed device matches. Codecs outside the switch leave vcodec empty, and the
		// method then returns false.
		vcodec = string.Empty;
		var videoCodec = p.VideoEncoding;
		switch (videoCodec)
		{
			case VideoCodec.H264:
				if (devices.Encoder == FFmpegEncodeDevice.AmdAmf)
					vcodec = "h264_amf";
				else if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation)
					vcodec = "h264_mf";
				else if (devices.Encoder == FFmpegEncodeDevice.Nvenc)
					vcodec = "h264_nvenc";
				else if (devices.Encoder == FFmpegEncodeDevice.IntelQsv)
					vcodec = "h264_qsv";
				else
					vcodec = "h264";
				break;
			case VideoCodec.H265:
				if (devices.Encoder == FFmpegEncodeDevice.AmdAmf)
					vcodec = "hevc_amf";
				else if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation)
					vcodec = "hevc_mf";
				else if (devices.Encoder == FFmpegEncodeDevice.Nvenc)
					vcodec = "hevc_nvenc";
				else if (devices.Encoder == FFmpegEncodeDevice.IntelQsv)
					vcodec = "hevc_qsv";
				else
					vcodec = "hevc";
				break;
			case VideoCodec.Mpeg1:
				vcodec = "mpeg1video";
				break;
			case VideoCodec.Wmv2:
				vcodec = "wmv2";
				break;
		}
		// The audio codec must also map. The container format is not used on this path.
		if (!TryGetAudioCodecParam(p, out acodec, out string containerFormat))
			return false;
		return acodec.Length > 0 && vcodec.Length > 0;
	}

	/// <summary> Try get conversion arguments based on container file extension and <see cref="ConversionOptions"/> </summary>
	private static bool TryGetAudioCodecParam(AudiovisualEncodingParameters p,
		out string acodec, out string containerFormat)
	{
		acodec = string.Empty;
		containerFormat = string.Empty;

		var audioCodec = p.AudioEncoding;
		switch (audioCodec)
		{
			case AudioCodec.Aac:
				acodec = "aac";
				// AAC is the only codec that also sets a container format. EncodeAudio turns it
				// into "-f mp4".
				containerFormat = "mp4";
				break;
			case AudioCodec.Mp2:
				acodec = "mp2";
				break;
			case AudioCodec.Wma2:
				acodec = "wmav2";
				break;
			case AudioCodec.Pcm_s16le:
				acodec = "pcm_s16le";
				break;
		}
		return acodec.Length > 0;
	}

	/// <summary>
	/// Works out where to seek and how much to trim afterwards. Image layers get empty ranges and
	/// false.
	/// </summary>
	private static bool TryGetStreamRange(AudiovisualLayer layer, out TimeRange streamRange, out TimeRange videoTrimRange,
		out TimeRange audioTrimRange, IAudiovisualInfo layerSourceInfo)
	{
		if (layer.Type == AudiovisualLayerType.Image)
		{
			streamRange = TimeRange.Empty;
			videoTrimRange = TimeRange.Empty;
			audioTrimRange = TimeRange.Empty;
			return false;
		}
		TimeRange sourceRange = layer.SourceRange;
		TimeRange sourceMediaRange = new TimeRange(TimeSpan.Zero, layerSourceInfo.Duration);
		TimeSpan padding = TimeSpan.FromSeconds(10);
		// The seek point sits up to 10 s before the requested begin but never before zero. The
		// trim then removes exactly that lead-in.
		if (sourceRange.Begin < padding)
			padding = sourceRange.Begin;
		TimeSpan audioOverhangPadding = TimeSpan.FromSeconds(3); // ensure no mid-audio cutoff.
		// Audio keeps up to 3 s past the clip end, capped by the media length. Begin 25 s,
		// duration 5 s on 31 s of media gives seek 15 s, video trim 10–15 s, and audio trim 10–16
		// s.
		if (sourceRange.End + audioOverhangPadding > sourceMediaRange.End)
			audioOverhangPadding = sourceMediaRange.End - sourceRange.End;
		videoTrimRange = new TimeRange(padding, padding + sourceRange.Duration);
		// Keep audio beyond the visual for concatenation to prevent cutoff.
		audioTrimRange = new TimeRange(padding, padding + sourceRange.Duration + audioOverhangPadding);
		streamRange = new TimeRange(sourceRange.Begin - padding, sourceRange.End);
		return true;
	}
	#endregion Shared
}
