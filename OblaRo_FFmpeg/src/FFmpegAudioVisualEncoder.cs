/*
 * Drives an external FFmpeg executable to encode audio and video, turn image sequences into video,
 * draw audio waveform images, shift negative video timestamps and join files. Each public method
 * describes its job in an EngineParameters object. The encode and join methods go through
 * FFmpegInvoke, which picks hardware decode and encode devices and retries with weaker devices
 * when FFmpeg reports an encoder or decoder failure. The waveform and timestamp methods build
 * their argument strings by hand and call FFmpegInvokeInternal directly, so they get no device
 * fallback. FFmpegInvokeInternal runs the process, parses its stderr for duration, progress and
 * errors, and throws once it exits. The work runs synchronously, so the returned tasks are already
 * complete.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

using static OblaRo.Media.FFmpegAudiovisualEncoder;

namespace OblaRo.Media;

/// <summary>
/// Registered as a singleton, so one instance and its resolved executable path serve every caller.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IFFmpegAudiovisualEncoder))]
public sealed class FFmpegAudiovisualEncoder : ServiceBase, IFFmpegAudiovisualEncoder
{
    #region Public Properties

    public ISystemInfo SystemInfo { get; }

    public IMediaContext MediaContext { get; }

    /// <summary>
    /// Read through MediaContext on every access rather than stored.
    /// </summary>
    public IMediaProvider MediaProvider => MediaContext.MediaProvider;

    public IFileManager FileManager { get; }

    #endregion Public Properties

    #region Private Fields

    /// <summary>
    /// Resolved once in the constructor. GenerateStartInfo checks on every run that the file still
    /// exists.
    /// </summary>
    private readonly string _ffmpegExePath;

    #endregion Private Fields

    #region Constructors

    public FFmpegAudiovisualEncoder(
        FFmpegEncoderSettings settings,
        IFileManager fileManager,
        IMediaContext mediaContext,
        ISystemInfo systemInfo,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        FileManager = fileManager;
        MediaContext = mediaContext;
        SystemInfo = systemInfo;

        // A missing FFmpegPath setting stops construction, so no encoder can exist without a path
        // to resolve.
        var ffmpegPath = settings.FFmpegPath ?? throw new InvalidOperationException("FFmpeg path is not set.");
        // Resolution uses the base class's OblaRoContext, not the fileManager argument.
        ffmpegPath = OblaRoContext.Paths.GetLibraryPath(ffmpegPath);
        ffmpegPath = OblaRoContext.FileManager.PreparePath(ffmpegPath, PathPrepareFlags.None);
        _ffmpegExePath = ffmpegPath;
    }

    #endregion Constructors

    #region Public Methods

    /// <summary>
    /// Rewrites an MP4 without re-encoding: -c copy copies the streams, -map 0 keeps all of them,
    /// faststart moves the index to the front, genpts fills in missing timestamps, and make_zero
    /// shifts the timestamps so the earliest one becomes zero.
    /// </summary>
    public Task OffsetNegativeVideoTimestamps(
        string path,
        string outputPath,
        IExecutionStatus status)
    {
        if (!MediaContext.FileManager.IsMpeg4Path(path))
            throw new InvalidOperationException("Path must be an MP4 file to offset negative timestamps.");

        // Task names the per-run log file. SuppressLogging only silences the Info messages; the
        // log file is still written.
        var ffmpegParams = new EngineParameters
        {
            InputPaths = ReadOnlyArray.AsReadOnlyArrayOf(path),
            OutputFile = MediaProvider.GetAudiovisualFile(outputPath),
            Task = FFmpegTask.OffsetNegativeVideoTimestamps,
            SuppressLogging = true
        };

        // Do not re-encode the file
        var argsOption1 = $"-y -i \"{path}\" -c copy -map 0 -movflags +faststart -fflags +genpts" +
                          $" -avoid_negative_ts make_zero \"{outputPath}\"";

        var startInfo = GenerateStartInfo(argsOption1);

        FFmpegInvokeInternal(startInfo, ffmpegParams, status);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Renders one peak waveform image of the audio in range, downmixed to mono, with silence added
    /// in front when the audio stream starts later than the requested begin.
    /// </summary>
    public Task GenerateAudioWaveformImage(
        string path,
        TimeRange? range,
        global::OblaRo.Drawing.Color foreground,
        global::OblaRo.Drawing.Color background,
        SizeI resolution,
        string outPath,
        IExecutionStatus status)
    {
        // OutputFile is used afterwards only to check that the image exists and is not empty.
        var ffmpegParams = new EngineParameters
        {
            InputPaths = ReadOnlyArray.AsReadOnlyArrayOf(path),
            Task = FFmpegTask.GetAudioPeaks,
            OutputFile = new TextFile(outPath, FileManager),
            SuppressLogging = true
        };

        var mediaInfo = MediaContext.AudiovisualProbe.GetMediaInfo(path);
        var audioStream = mediaInfo.AudioStream ?? throw new ArgumentException("Path does not contain an audio stream.");

        // With no range, the whole file from zero to its probed duration is drawn.
        var begin = range?.Begin ?? TimeSpan.Zero;
        var end = range?.End ?? mediaInfo.Duration;

        // Example: if the audio starts at 2.5 s and begin is 1 s, gap is 1.5 s of silence. If the
        // audio starts at or before begin, gap is zero and no silence is added.
        var gap = audioStream.StartTime > begin ? audioStream.StartTime - begin : TimeSpan.Zero;
        var prerollAudioInput = "";
        var inputLabel = "[0]";

        // add the delay
        if (gap > TimeSpan.Zero)
        {
            // This silence source comes before the file's -i, so it becomes input [0] and the file
            // becomes input [1]. The sample rate matches the file's audio stream so the two can be
            // concatenated.
            prerollAudioInput =
                $"-f lavfi -t {gap.TotalSeconds.ToStringInvariant("0.###")} -i anullsrc=channel_layout=mono:sample_rate={audioStream.SamplesPerSecond}";

            // The pan filter averages every channel into one mono channel so that it matches the
            // mono silence for concat. Example: 2 channels give div "0.5" and pan
            // "mono|c0=0.5*c0+0.5*c1".
            var div = (1.0f / audioStream.Channels).ToStringInvariant("0.###");
            var pan = "mono|c0=";
            for (var c = 0; c < audioStream.Channels; c++)
            {
                pan += $"{div}*c{c}";
                if (c < audioStream.Channels - 1)
                    pan += "+";
            }

            // Pans the file [1] to mono, appends it after the silence [0], and feeds the joined
            // stream [c] to showwavespic. Without a gap the label stays "[0]" and the file goes in
            // directly.
            inputLabel = "[1]pan=" + pan + "[a1]; [0][a1]concat=n=2:v=0:a=1[c]; [c]";
        }

        // -ss and -to come right before the file's -i, so they trim only the file, not the
        // silence. Times use invariant three-decimal seconds, for example 1.5 s becomes "1.500".
        // -frames:v 1 writes a single image.
        var argsString = $"-y {prerollAudioInput} -ss {begin.TotalSeconds.ToStringInvariant("0.000")} " +
                         $"-to {end.TotalSeconds.ToStringInvariant("0.000")} -i \"{path}\"" +
                         $" -filter_complex \"{inputLabel}showwavespic=s={resolution.Width}x{resolution.Height}:filter=peak:scale=sqrt[out]\"" +
                         $" -map \"[out]\" -frames:v 1 \"{outPath}\"";

        var startInfo = GenerateStartInfo(argsString);

        FFmpegInvokeInternal(startInfo, ffmpegParams, status);

        return Task.CompletedTask;
    }

    public async Task EncodeAudio(
        string path,
        TimeRange? range,
        string outputFilePath,
        AudiovisualEncodingParameters? param,
        IExecutionStatus status)
    {
        // Wraps the path and range in one shown layer and hands it to the layer-based overload.
        var layer = AudiovisualLayer.CreateShown(path, range, param, MediaContext);
        await EncodeAudio(layer, outputFilePath, param, status);
    }

    public async Task EncodeVideo(
        string path,
        TimeRange? range,
        string outputFilePath,
        AudiovisualEncodingParameters? param,
        IExecutionStatus status)
    {
        // A single-layer list, so one source file goes through the same path as multi-layer
        // compositions.
        IReadOnlyList<AudiovisualLayer> layers = [AudiovisualLayer.CreateShown(path, range, param, MediaContext)];
        await EncodeVideo(layers, outputFilePath, param, status);
    }

    public Task EncodeAudio(
        AudiovisualLayer layer,
        string outputFilePath,
        AudiovisualEncodingParameters? param,
        IExecutionStatus status)
    {
        // Null parameters fall back to defaults. Otherwise a clone is passed on in place of the
        // caller's object.
        param = param?.Clone() ?? new AudiovisualEncodingParameters();

        // A layer without a SourcePath gives an empty input list, while the layer itself still
        // goes into Layers.
        var ffmpegParams = new EngineParameters
        {
            InputPaths = ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(layer.SourcePath),
            Task = FFmpegTask.EncodeAudio,
            OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
            ConversionOptions = param,
            Layers = [layer],
            Devices = GetDevices()
        };

        FFmpegInvoke(ffmpegParams, status);
        return Task.CompletedTask;
    }

    public Task EncodeVideo(
        IReadOnlyList<AudiovisualLayer> layers,
        string outputFilePath,
        AudiovisualEncodingParameters? param,
        IExecutionStatus status)
    {
        param = param?.Clone() ?? new AudiovisualEncodingParameters();

        var ffmpegParams = new EngineParameters
        {
            InputPaths = layers.SelectToReadOnlyWhereNotNull(o => o.SourcePath),
            Task = FFmpegTask.EncodeVideo,
            OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
            ConversionOptions = param,
            Layers = layers,
            Devices = GetDevices()
        };

        FFmpegInvoke(ffmpegParams, status);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The pattern is passed on as the only input path. Its Task of EncodeImages also lets the
    /// stderr Duration line drive progress.
    /// </summary>
    public Task EncodeFramesToVideo(string imageSearchPathPattern, string outputFilePath, AudiovisualEncodingParameters? param, IExecutionStatus status)
    {
        param = param?.Clone() ?? new AudiovisualEncodingParameters();

        var ffmpegParams = new EngineParameters
        {
            InputPaths = ReadOnlyArray.AsReadOnlyArrayOf(imageSearchPathPattern),
            Task = FFmpegTask.EncodeImages,
            OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
            ConversionOptions = param,
            Devices = GetDevices()
        };

        FFmpegInvoke(ffmpegParams, status);
        return Task.CompletedTask;
    }

    public Task Concatenate(IReadOnlyList<string> inputFilePaths, string outputFilePath, IExecutionStatus status)
    {
        // Cancellation is checked before anything is copied or written.
        status.ThrowIfCancellationRequested();

        if (inputFilePaths.Count == 0)
            throw new ArgumentException("At least one input file must be specified for concatenation.", nameof(inputFilePaths));

        // With one input, FFmpeg is not run; File.Copy overwrites an existing output, like the -y
        // runs.
        if (inputFilePaths.Count == 1)
        {
            File.Copy(inputFilePaths[0], outputFilePath, true);
            return Task.CompletedTask;
        }

        // The temporary folder, and the list file inside it, last until the method returns, which
        // is after FFmpeg has finished reading them.
        using var tempFolder = new TempFolder(FileManager);

        // Writes a concat list with one "file '...'" line per input. Each single quote becomes
        // '\'' (close the quote, an escaped quote, reopen the quote), so it's.mp4 becomes file
        // 'it'\''s.mp4'.
        var concatString = string.Join(Str.Nl, inputFilePaths.Select(p => $"file '{p.Replace("'", "'\\''")}'"));
        var concatFilePath = Path.Combine(tempFolder.Path, "files.txt");
        File.WriteAllText(concatFilePath, concatString);

        FFmpegInvoke(new EngineParameters
                     {
                         InputPaths = ReadOnlyArray.AsReadOnlyArrayOf(concatFilePath),
                         OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
                         Task = FFmpegTask.Concatenate
                     },
                     status);

        return Task.CompletedTask;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Reads the device choice from the application's encoder settings. FFmpegInvoke may later
    /// write a working fallback back into these settings, which later calls here then pick up.
    /// </summary>
    private FFmpegDevices GetDevices()
    {
        // If device setting is missing or invalid, default to NVIDIA; FFmpegInvoke falls back when no NVIDIA GPU is present
        var settings = MediaContext.AppSettings.Audiovisuals.EncoderSettings;
        var needsAutoDetect = false;
        // Despite its name, parsed is true when TryParse fails, which covers both a null and an
        // unreadable setting. Both lead to DefaultNvidia.
        var parsed = !FFmpegDevices.TryParse(settings?.HardwareDevice, out var devices);
        if (parsed) needsAutoDetect = true;

        if (needsAutoDetect)
        {
            return FFmpegDevices.DefaultNvidia;
        }

        return devices;
    }

    /// <summary>
    /// Makes up to three Kill attempts. Either a successful Kill followed by a 200 ms pause, or an
    /// InvalidOperationException with the matched HResult, ends the loop. Any other failure waits 1
    /// s and tries again. Example: a first Kill that throws some other error, followed by a working
    /// second Kill, takes about 1.2 s.
    /// </summary>
    private static void KillFFmpegProcess(Process? ffmpegProcess)
    {
        if (ffmpegProcess is null)
            return;

        // if the process is not yet finished, cancelling or saving the file, can not succeed, so kill it hard
        for (var i = 0; i < 3; i++)
        {
            try
            {
                ffmpegProcess?.Kill();
                Thread.Sleep(200);
            }
            catch (InvalidOperationException ex) when (ex.HResult is -2146233079) { }
            catch
            {
                // this sucks! can't exit ffmpeg.
                // sometimes it may exit after a while...
                Thread.Sleep(1000);
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Loops until one FFmpeg run succeeds. It retries only on FFmpegEncoderException or
    /// FFmpegDecoderException, and only while TryDowngradeHwDevices can still step down. Every
    /// other exception, and every cancellation, propagates at once.
    /// </summary>
    private void FFmpegInvoke(EngineParameters engineParameters, IExecutionStatus status)
    {
        // Retry with downgraded devices on known failure patterns (heap corruption, etc.)
        var success = false;
        var attemptedFallback = false;

        while (!success)
        {
            try
            {
                // Ensure compatibility up-front (no-op if device already compatible)
                if (engineParameters.Devices == FFmpegDevices.DefaultNvidia && !HasNvidiaDevice())
                    TryDowngradeHwDevices(engineParameters);

                // Ensure encode device supports selected codec; otherwise switch to software
                var codec = engineParameters.ConversionOptions?.VideoEncoding;
                if (codec is not null &&
                    !engineParameters.Devices.CanEncode(codec.Value))
                {
                    Log.Info($"{engineParameters.Devices.Encoder} does not support {codec} encoding." +
                             $"Using {FFmpegEncodeDevice.Software} instead.");
                    // Clone copies every property reference, so the swap to SoftwareOnly touches
                    // only this method's copy while Metadata and ConversionOptions stay shared
                    // with the caller's object.
                    engineParameters = engineParameters.Clone();
                    engineParameters.Devices = FFmpegDevices.SoftwareOnly;
                }

                FFmpegInvokeInternal(engineParameters, status);

                // If we successfully used a fallback, persist it so subsequent runs skip the failing path
                if (attemptedFallback && MediaContext.AppSettings.Audiovisuals.EncoderSettings is { } encoderSettings)
                    encoderSettings.HardwareDevice = engineParameters.Devices.ToString();

                success = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as the generic Exception built from FFmpeg's error text,
                // are not retried.
                var isDeviceError =
                    ex is FFmpegEncoderException or FFmpegDecoderException;

                if (isDeviceError)
                    attemptedFallback = TryDowngradeHwDevices(engineParameters);

                // Throws when the error is not device-related or no weaker devices remain.
                // Example: DefaultNvidia goes to DefaultIntel, then MediaFoundation, then
                // SoftwareOnly, and the next device error is thrown.
                if (!isDeviceError || !attemptedFallback)
                    throw;

                Guard.Break();

                attemptedFallback = true;

                Log.Warning("FFmpeg operation failed with error: " + ex);
                Log.Info("Retrying with downgraded decode/encode device...");
            }
        }
    }

    /// <summary>
    /// Steps engineParameters.Devices one level down in place and returns true, or returns false
    /// when nothing lower exists. Whole presets follow a fixed chain. Custom combinations first
    /// move the decoder toward software, then the encoder, one step per call.
    /// </summary>
    private static bool TryDowngradeHwDevices(EngineParameters engineParameters)
    {
        var devices = engineParameters.Devices;

        // Coarse-grained preset fallbacks first
        if (devices == FFmpegDevices.DefaultNvidia)
        {
            // Prefer Intel-specific hardware over CPU
            engineParameters.Devices = FFmpegDevices.DefaultIntel;
            return true;
        }
        if (devices == FFmpegDevices.DefaultIntel)
        {
            engineParameters.Devices = FFmpegDevices.MediaFoundation;
            return true;
        }
        if (devices == FFmpegDevices.MediaFoundation)
        {
            // Try software as last resort before individual device downgrades
            engineParameters.Devices = FFmpegDevices.SoftwareOnly;
            return true;
        }
        if (devices == FFmpegDevices.SoftwareOnly)
            return false;

        // Fine-grained fallback: ensure decoder works, then try encoder
        var newDec = devices.Decoder switch
        {
            FFmpegDecodeDevice.Auto => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.Cuda => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.OpenCl => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.Vulkan => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.D3d11va => FFmpegDecodeDevice.Software,
            FFmpegDecodeDevice.Dxva2 => FFmpegDecodeDevice.Software,
            FFmpegDecodeDevice.IntelQsv => FFmpegDecodeDevice.Software,
            _ => devices.Decoder,
        };

        if (newDec != devices.Decoder)
        {
            // A changed decoder resets the decode output format to Copy and keeps the encoder.
            // Example: Cuda with Nvenc becomes Dxva2 with Nvenc, then Software with Nvenc.
            engineParameters.Devices = new FFmpegDevices(newDec, FFmpegDecodeOutputFormat.Copy, devices.Encoder);
            return true;
        }

        // Decoder already on CPU/software path; try encoder fallbacks
        var newEnc = devices.Encoder switch
        {
            // Hardware encoders → Intel QSV
            FFmpegEncodeDevice.AmdAmf => FFmpegEncodeDevice.IntelQsv,
            FFmpegEncodeDevice.MediaFoundation => FFmpegEncodeDevice.IntelQsv,
            FFmpegEncodeDevice.Nvenc => FFmpegEncodeDevice.IntelQsv,
            // Intel QSV → Software is the last resort
            FFmpegEncodeDevice.IntelQsv => FFmpegEncodeDevice.Software,
            // Software stays software
            _ => devices.Encoder,
        };

        if (newEnc != devices.Encoder)
        {
            // Reached only when the decoder has no lower step, so the encoder moves next. Example:
            // Nvenc becomes IntelQsv, then Software, after which the next call returns false.
            engineParameters.Devices = new FFmpegDevices(devices.Decoder, devices.DecoderOutputFormat, newEnc);
            return true;
        }

        // Nothing more we can do
        return false;
    }

    /// <summary>
    /// Lower-cases each adapter name, drops empty ones, and reports true when any name contains one
    /// of the keywords as a substring. No adapters gives false.
    /// </summary>
    private bool HasNvidiaDevice()
    {
        var names = SystemInfo.DisplayAdapters
                              .Select(a => a.Name?.ToLower())
                              .Where(n => !string.IsNullOrWhiteSpace(n));
        var list = names.ToReadOnly();
        if (list.Count == 0) return false;
        var keywords = new[] { "nvidia", "geforce", "rtx", "gtx" };
        foreach (var n in list)
        {
            foreach (var k in keywords)
            {
                if (n!.Contains(k))
                    return true;
            }
        }
        return false;
    }

    private void FFmpegInvokeInternal(EngineParameters engineParameters, IExecutionStatus status)
    {
        // CommandBuilder turns the parameters into the FFmpeg argument string used for this run.
        var startInfo = GenerateStartInfo(engineParameters);
        FFmpegInvokeInternal(startInfo, engineParameters, status);
    }

    /// <summary>
    /// Starts FFmpeg, sends each stderr line to a per-run log file and to the parsers, updates
    /// status.PercentComplete, and kills the process on cancellation or on a parsed error. After
    /// exit it throws the first error caught, an encoder exception for heap corruption, or a
    /// message built from the exit code.
    /// </summary>
    private void FFmpegInvokeInternal(ProcessStartInfo processStartInfo, EngineParameters engineParameters, IExecutionStatus status)
    {
        // Keeps every stderr line. The last two go into the exception message when FFmpeg exits
        // with a bad code and no error was parsed.
        var receivedMessagesLog = new List<string>();
        var totalMediaDuration = TimeSpan.Zero;
        // Stays zero unless a Duration line is parsed for EncodeVideo or EncodeImages.
        var clipDuration = totalMediaDuration;
        Process? ffmpeg = null;

        var didCancel = false;
        var didError = false;
        // Becomes true only when the output file exists and has a non-zero length.
        var ofileCreated = false;

        Exception? caughtException = null;

        var readWatch = Stopwatch.StartNew();

        if (!engineParameters.SuppressLogging)
        {
            Log.Info($"Begin ffmpeg process. Arguments: '{processStartInfo.Arguments}' ({this})");
        }

        // Process.Start can return null, and that case is turned into an exception inside the try
        // below.
        using var proc = ffmpeg = Process.Start(processStartInfo);

        try
        {
            // A GUID keeps the log files of concurrent or repeated runs of the same task apart.
            // They are written next to the application's log.
            var logFileName = $"EncodingLog-{engineParameters.Task}-{Guid.NewGuid():N}.txt";
            var logFileFullPath = Path.Combine(Path.GetDirectoryName(OblaRoContext.Paths.Log)!, logFileName);

            try
            {
                caughtException = null;

                if (ffmpeg == null)
                    throw new InvalidOperationException("FFmpeg process is not running.");

                // buffer logging but make sure the log contents are flushed even if exception is thrown
                using (var logger = new StreamWriter(logFileFullPath))
                {
                    try
                    {
                        logger.WriteLine(processStartInfo.FileName + " " + processStartInfo.Arguments);

                        // set up handlers for receiving streams
                        void OnErrorDataReceived(object? sender, DataReceivedEventArgs received)
                        {
                            // Checked on every line, so cancellation kills FFmpeg, which in turn
                            // ends WaitForExit below.
                            if (status.CancellationToken.IsCancellationRequested)
                                KillFFmpegProcess(ffmpeg);

                            if (received.Data is not { } text)
                                return;

                            try
                            {
                                receivedMessagesLog.Add(text);

                                if (Guard.IsDebuggerAttached && Log.Verbose)
                                    Debug.WriteLine(text);

                                logger.WriteLine(text);

                                RegexEngine.TestVideo(text, engineParameters);
                                RegexEngine.TestAudio(text, engineParameters);

                                // TimeSpan.TryParse leaves totalMediaDuration at zero when the
                                // captured text does not parse.
                                var durTest = RegexEngine.Index[RegexEngine.Find.Duration].Match(text);

                                if (durTest.Success)
                                {
                                    if (engineParameters.Task is FFmpegTask.EncodeVideo or FFmpegTask.EncodeImages)
                                    {
                                        TimeSpan.TryParse(durTest.Groups[1].Value, out totalMediaDuration);
                                        engineParameters.Metadata.Duration = totalMediaDuration;
                                        clipDuration = totalMediaDuration;
                                    }
                                }

                                // For this task the first negative timestamp is all that is
                                // needed, so FFmpeg is killed early. The exit code of -1 this
                                // causes is accepted below.
                                if (engineParameters.Task == FFmpegTask.GetVideoOffsetNegative && RegexEngine.IsNegativeVideoTimestamp(text, out var negTs))
                                {
                                    engineParameters.Metadata.Video.TimestampOffset = negTs;
                                    KillFFmpegProcess(ffmpeg);
                                }

                                if (RegexEngine.IsProgressData(text, out var progressData))
                                {
                                    // Example: 30 s processed of a 120 s duration gives 0.25.
                                    // Math.Min keeps the value at or below 1.
                                    var total = clipDuration.TotalSeconds;
                                    var encodeDur = progressData.ProcessedDuration.TotalSeconds;
                                    var amount = Math.Min(1, encodeDur / total);

                                    status.PercentComplete = (float)amount;
                                }
                                else if (RegexEngine.IsConvertCompleteData(text, out _))
                                {
                                    status.PercentComplete = 1;
                                }
                                else if (RegexEngine.IsErrorData(text, out var exMessage, out var find))
                                {
                                    // NVENC/CUDNN likely missing (weird, but it's the right error)
                                    if (find == RegexEngine.Find.ErrorEncoder)
                                        throw new FFmpegEncoderException(exMessage!);
                                    if (find == RegexEngine.Find.ErrorWhileOpeningDecoder)
                                        throw new FFmpegDecoderException(exMessage!);

                                    if (string.IsNullOrWhiteSpace(exMessage) || exMessage == "Conversion failed!")
                                        exMessage = "The video encoder encountered an unknown error.";

                                    // This is caught just below, stored as caughtException and
                                    // thrown again only after FFmpeg exits.
                                    throw new Exception(exMessage);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                try
                                {
                                    KillFFmpegProcess(ffmpeg);
                                }
                                catch (InvalidOperationException) { }

                                didCancel = true;

                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Only the first error is kept. Later lines can add more errors
                                // while the process is being killed.
                                if (caughtException is null)
                                    caughtException = ex;

                                try
                                {
                                    KillFFmpegProcess(ffmpeg);
                                }
                                catch (InvalidOperationException) { }
                            }
                            finally
                            {
                                // Once cancellation or an error has been flagged, the handler
                                // detaches so that later lines are ignored.
                                if (didCancel || didError)
                                    ffmpeg.ErrorDataReceived -= OnErrorDataReceived;
                            }
                        }

                        ffmpeg.ErrorDataReceived += OnErrorDataReceived;

                        // Asynchronous stderr reading has to start before the wait. The
                        // parameterless WaitForExit also waits for the redirected stream to reach
                        // its end, so every line has been handled before the exit code is checked.
                        ffmpeg.BeginErrorReadLine();
                        ffmpeg.WaitForExit();

                        ffmpeg.ErrorDataReceived -= OnErrorDataReceived;

                        if (ffmpeg.ExitCode == -1073740940) // 0xC0000374 (heap corruption)
                        {
                            // Mapped to the encoder exception type so that FFmpegInvoke answers
                            // heap corruption with a device downgrade.
                            var exception = new FFmpegEncoderException("FFmpeg failed due to heap corruption.");
                            caughtException = exception; // throws externally
                        }

                        logger.WriteLine("Process exited with code " + ffmpeg.ExitCode);

                        // Exit codes 0 and 1 count as success unless a parsed error was stored,
                        // and -1 is also accepted for GetVideoOffsetNegative. Example: exit 0 with
                        // a stored "Conversion failed!" error still throws. A pending cancellation
                        // is thrown before any error.
                        if (!(ffmpeg.ExitCode == -1 && engineParameters.Task == FFmpegTask.GetVideoOffsetNegative) &&
                            ((ffmpeg.ExitCode != 0 && ffmpeg.ExitCode != 1) ||
                             caughtException is not null))
                        {
                            if (status.CancellationToken
                                      .IsCancellationRequested)
                            {
                                didCancel = true;
                                status.ThrowIfCancellationRequested();
                            }

                            didError = true;

                            if (caughtException is not null)
                                throw caughtException;

                            // The message is the exit code followed by the last two stderr lines.
                            throw new Exception(ffmpeg.ExitCode + ": " + receivedMessagesLog[^2] + receivedMessagesLog[^1], caughtException);
                        }
                    }
                    finally
                    {
                        // The writer must be closed before the output check and the possible
                        // deletion of the log file below.
                        logger.Dispose();
                    }

                    // Reached only when no error was thrown, so a failed run never reports its
                    // output as created.
                    ofileCreated = engineParameters.OutputFile is not null && engineParameters.OutputFile.Exists;

                    if (ofileCreated && new FileInfo(engineParameters.OutputFile!.Path).Length == 0)
                        ofileCreated = false;
                }
            }
            finally
            {
                readWatch.Stop();

                // Elapsed time in seconds for the end-of-run message.
                var time = readWatch.ElapsedMilliseconds / 1000.0f;

                // if the process is not yet finished, cancelling or saving the file, it will not succeed
                if (ffmpeg?.HasExited == false)
                    KillFFmpegProcess(ffmpeg);

                if (!engineParameters.SuppressLogging)
                {
                    var exitStatus = didError ? "error" : didCancel ? "cancelled" : "completed";
                    Log.Info($"End ffmpeg process after {time:N0} sec. ({exitStatus}). ({this})");
                }
            }

            if (ofileCreated)
            {
                if (!engineParameters.SuppressLogging)
                    Log.Info($"Created output file: {engineParameters.OutputFile!.Path} ({this})");

                // output file created without error, then delete log file
                if ((!didError || didCancel) && File.Exists(logFileFullPath))
                {
                    try
                    {
                        File.Delete(logFileFullPath);
                    }
                    catch
                    {
                        // best effort - the only reason to do this is to clean up, but this is best effort
                        // so ignore any errors
                    }
                }
            }
            else if (engineParameters.OutputFile is not null && !engineParameters.SuppressLogging)
            {
                Log.Info($"Did not create output file: {engineParameters.OutputFile.Path} ({this})");
            }
        }
        finally
        {
            proc?.Dispose();
        }
    }

    private ProcessStartInfo GenerateStartInfo(EngineParameters engineParameters)
    {
        // A null result from CommandBuilder is turned into an exception here, so no process starts
        // with empty arguments.
        var args = CommandBuilder.Serialize(engineParameters, MediaContext) ?? throw new ArgumentException("Failed to serialize encoder arguments.");

        Log.DebugOut(args);
        return GenerateStartInfo(args);
    }

    private ProcessStartInfo GenerateStartInfo(string ffmpegArgs)
    {
        if (!File.Exists(_ffmpegExePath))
            throw new InvalidOperationException("Can't locate ffmpeg.");

        // Every run gets -nostdin, because stdin is not redirected, plus -y to overwrite, plus
        // -loglevel info so that the Duration and progress lines the handler parses appear on
        // stderr.
        return new ProcessStartInfo
        {
            Arguments = "-nostdin -y -loglevel info " + ffmpegArgs,
            FileName = _ffmpegExePath,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath()
        };
    }

    #endregion Private Methods

    /// <summary>
    /// Names the log file and selects task-specific parsing, such as duration for EncodeVideo and
    /// EncodeImages and early termination for GetVideoOffsetNegative.
    /// </summary>
    internal enum FFmpegTask
    {
        Concatenate,
        EncodeAudio,
        EncodeImages,
        EncodeVideo,
        GetAudioPeaks,
        GetVideoOffsetNegative,
        OffsetNegativeVideoTimestamps
    }

    /// <summary>
    /// A mutable bag that FFmpegInvoke may replace with a clone and TryDowngradeHwDevices changes
    /// in place. The stderr parsers write into Metadata during a run.
    /// </summary>
    internal class EngineParameters
    {
        internal IReadOnlyArray<string> InputPaths { get; set; } = ReadOnlyArray<string>.Empty;

        internal IFile? OutputFile { get; set; }

        internal AudiovisualEncodingParameters? ConversionOptions { get; set; } = new();

        internal FFmpegAudiovisualMetadata Metadata { get; set; } = new();

        internal IReadOnlyList<AudiovisualLayer>? Layers { get; set; } = [];

        internal FFmpegTask Task { get; set; }

        internal FFmpegDevices Devices { get; set; }

        internal bool SuppressLogging { get; set; }

        /// <summary>
        /// A shallow copy: every property except the value-typed ones refers to the same object as
        /// the source.
        /// </summary>
        public EngineParameters Clone()
        {
            return new()
            {
                InputPaths = InputPaths,
                OutputFile = OutputFile,
                ConversionOptions = ConversionOptions,
                Metadata = Metadata,
                Layers = Layers,
                Task = Task,
                Devices = Devices,
                SuppressLogging = SuppressLogging,
            };
        }
    }
}
