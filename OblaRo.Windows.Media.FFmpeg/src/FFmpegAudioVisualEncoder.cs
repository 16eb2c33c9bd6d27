/*
 * Runs the external ffmpeg executable to encode audio, video or numbered image frames, or to join
 * several files into one. Each public entry point fills an EngineParameters object with inputs,
 * output file, cloned options, layers and a device choice, and passes it to FFmpegInvoke. That
 * method retries with less hardware-dependent devices when ffmpeg reports an encoder or decoder
 * error, and after a retried success writes the device set that worked back into the encoder
 * settings. FFmpegInvokeInternal starts the process and parses every stderr line to fill metadata,
 * update the status and detect errors, then raises failures after ffmpeg exits. All work runs on
 * the calling thread, so the returned tasks are already complete.
 */
namespace OblaRo.Windows.Media
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using OblaRo.Collections;
    using OblaRo.IO;
    using OblaRo.Media;
    using OblaRo.Services;
    using OblaRo.Settings;
    using OblaRo.Std;
    using OblaRo.Threading;
    #endregion

    [ServiceRegistrationAttribute(ServiceInstanceScope.Composition, typeof(IFFmpegAudiovisualEncoder))]
    public sealed class FFmpegAudiovisualEncoder : ServiceBase, IFFmpegAudiovisualEncoder
    {
#region Member variables

        /// <summary>
        /// Set only when the configured encoder settings are FFmpegEncoderSettings; otherwise it
        /// stays null, File.Exists(null) returns false, and every run fails in GenerateStartInfo.
        /// </summary>
        private string _ffmpegExePath;
#endregion

#region Constructors

        /// <summary>
        /// Initializes an instance of the <see cref="FFmpegAudiovisualEncoder"/> class.
        /// </summary>
        public FFmpegAudiovisualEncoder(IFileManager fileManager, IMediaContext mediaContext, ISystemInfo systemInfo, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            this.FileManager = fileManager;
            this.MediaContext = mediaContext;
            this.SystemInfo = systemInfo;
            // The path is read once, here, so a later change to the settings is not seen by this
            // instance.
            if (this.OblaRoContext.AppSettings.AudiovisualSettings.EncoderSettings is FFmpegEncoderSettings ffmpegSettings)
            {
                this._ffmpegExePath = ffmpegSettings.FFmpegPath;
            }
        }
#endregion

#region Nested Types

        /// <summary>
        /// Mutable bag of everything one ffmpeg run needs. TryDowngradeHwDevices replaces Devices
        /// between retries, and the output parser writes the parsed duration into Metadata.
        /// </summary>
        internal class EngineParameters
        {
            internal IReadOnlyArray<string> InputPaths { get; set; }

            internal IAudiovisualFile OutputFile { get; set; }

            internal AudiovisualEncodingParameters ConversionOptions { get; set; }

            internal AudiovisualLayer[] Layers { get; set; }

            internal FFmpegTask Task { get; set; }

            internal FFmpegAudiovisualMetadata Metadata { get; set; } = new FFmpegAudiovisualMetadata();

            internal FFmpegDevices Devices { get; set; }
        }

        /// <summary>
        /// Passed to CommandBuilder inside the parameters; here it decides whether a parsed
        /// duration drives progress and also becomes part of the log file name.
        /// </summary>
        internal enum FFmpegTask
        {
            Concatenate,
            EncodeAudio,
            EncodeImages,
            EncodeVideo
        }

#endregion

#region Methods

        public async Task EncodeAudio(string path, TimeRange? range, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
        {
            // Wraps the single source in one shown layer and reuses the layer-based overload.
            var layer1 = AudiovisualLayer.CreateShown(path, range, param, this.MediaContext);
            await this.EncodeAudio(layer1, outputFilePath, param, status);
        }

        public async Task EncodeVideo(string path, TimeRange? range, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
        {
            var layers = new AudiovisualLayer[] { AudiovisualLayer.CreateShown(path, range, param, this.MediaContext) };
            await this.EncodeVideo(layers, outputFilePath, param, status);
        }

        public Task EncodeAudio(AudiovisualLayer layer, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
        {
            // A null param is allowed and replaced by default options; otherwise a clone is
            // stored, not the caller's object.
            var param1 = param?.Clone();
            if (param1 is null)
            {
                param1 = new AudiovisualEncodingParameters();
            }

            var ffmpegEngineParams = new EngineParameters()
            {
                InputPaths = layer.SourcePath.AsReadOnlyArrayOf(),
                Task = FFmpegTask.EncodeAudio,
                OutputFile = this.MediaProvider.GetAudiovisualFile(outputFilePath),
                ConversionOptions = param1,
                Layers = new AudiovisualLayer[] { layer },
                Devices = this.GetDevices()
            };
            // This method is not async, so an ffmpeg failure is thrown directly from this call and
            // never reaches the returned task.
            this.FFmpegInvoke(ffmpegEngineParams, status);

            return Task.CompletedTask;
        }

        public Task EncodeVideo(AudiovisualLayer[] layers, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
        {
            var param1 = param?.Clone();
            if (param1 is null)
            {
                param1 = new AudiovisualEncodingParameters();
            }

            var ffmpegEngineParams = new EngineParameters
            {
                InputPaths = layers.SelectToReadOnly(o => o.SourcePath),
                Task = FFmpegTask.EncodeVideo,
                OutputFile = this.MediaProvider.GetAudiovisualFile(outputFilePath),
                ConversionOptions = param1,
                Layers = layers,
                Devices = this.GetDevices()
            };
            this.FFmpegInvoke(ffmpegEngineParams, status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The search pattern goes to ffmpeg as the only input path, and Layers stays null for this
        /// task.
        /// </summary>
        public Task EncodeFramesToVideo(string imageSearchPathPattern, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
        {
            var param1 = param?.Clone();
            if (param1 is null)
            {
                param1 = new AudiovisualEncodingParameters();
            }

            var ffmpegEngineParams = new EngineParameters
            {
                InputPaths = imageSearchPathPattern.AsReadOnlyArrayOf(),
                Task = FFmpegTask.EncodeImages,
                OutputFile = this.MediaProvider.GetAudiovisualFile(outputFilePath),
                ConversionOptions = param1,
                Devices = this.GetDevices()
            };
            this.FFmpegInvoke(ffmpegEngineParams, status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Zero inputs throw, and one input is just copied. File.Copy overwrites an existing output,
        /// as the FFmpeg path does because of "-y".
        /// </summary>
        public Task Concatenate(IReadOnlyArray<string> inputFilePaths, string outputFilePath, IExecutionStatus status)
        {
            // Cancellation is checked before any file is touched, because the later steps cannot
            // be undone.
            status.ThrowIfCancellationRequested();

            if (inputFilePaths.Count == 0)
            {
                throw new ArgumentException("At least one input file must be specified for concatenation.", nameof(inputFilePaths));
            }
            else if (inputFilePaths.Count == 1)
            {
                File.Copy(inputFilePaths[0], outputFilePath, true);
                return Task.CompletedTask;
            }

            // The temporary folder, and with it the list file, is removed only after ffmpeg has
            // finished reading it.
            using (var temp = new TempFolder(this.FileManager))
            {
                // Builds an ffmpeg concat list with one "file '...'" line per input; a quote
                // inside a path closes the quoted text, adds an escaped quote and reopens it, so
                // O'Neil.mp4 becomes file 'O'\''Neil.mp4'.
                var fileText = string.Join(Str.Nl, inputFilePaths.Select(p => $"file '{p.Replace("'", "'\\''")}'"));
                var txtFilePath = Path.Combine(temp.Path, "files.txt");
                File.WriteAllText(txtFilePath, fileText);

                // Devices is left at its default value, which equals SoftwareOnly because every
                // enum's first member is zero, so an encoder error here is never retried with
                // other devices.
                var engineParams = new EngineParameters()
                {
                    InputPaths = txtFilePath.AsReadOnlyArrayOf(),
                    OutputFile = this.MediaProvider.GetAudiovisualFile(outputFilePath),
                    Task = FFmpegTask.Concatenate
                };

                this.FFmpegInvoke(engineParams, status);
            }

            return Task.CompletedTask;
        }

        private FFmpegDevices GetDevices()
        {
            // The setting is expected in the "Decoder,Format,Encoder" form produced by
            // FFmpegDevices.ToString.
            var settings = this.MediaContext.AppSettings.AudiovisualSettings.EncoderSettings;
            bool reset = false;
            if (!FFmpegDevices.TryParse(settings.HardwareDevice, out var devices))
            {
                reset = true;
            }

            if (reset)
            {
                // A missing or unparsable setting starts with the NVIDIA preset; FFmpegInvoke then
                // checks for an NVIDIA adapter before the first run.
                return FFmpegDevices.DefaultNvidia;
            }
            else
            {
                return devices;
            }
        }

        /// <summary>
        /// Makes up to three kill attempts. After a Kill call that does not throw, it waits 200 ms
        /// and stops. The filtered InvalidOperationException ends the loop, and any other exception
        /// waits one second and tries again. A null process is ignored.
        /// </summary>
        private static void KillFFmpegProcess(Process ffmpegProcess)
        {
            if (ffmpegProcess is null)
            {
                return;
            }

            for (int i = 0; i < 3; i++)
            {
                try
                { ffmpegProcess?.Kill(); Thread.Sleep(200); }
                catch (System.InvalidOperationException x) when (x.HResult == -2146233079)
                { break; } // Process has already exited. Nothing to do.
                catch
                { Thread.Sleep(1000); continue; }

                break; // No exception, move on.
            }
        }

        /// <summary>
        /// Repeats the run until it succeeds. Cancellation and any error other than an encoder or
        /// decoder error are rethrown at once. Each retry first moves the devices one step down, so
        /// the preset chain from NVIDIA to Intel to MediaFoundation to SoftwareOnly allows at most
        /// three retries.
        /// </summary>
        private void FFmpegInvoke(EngineParameters engineParameters, IExecutionStatus status)
        {
            bool isSuccess = false;
            bool attemptDeviceFallbackUsed = false;
            while (!isSuccess)
            {
                try
                {
                    // With the NVIDIA preset and no NVIDIA adapter, the run starts on the Intel
                    // preset. This silent switch does not set attemptDeviceFallbackUsed, so it is
                    // not written back unless a later retry also happens.
                    if (engineParameters.Devices == FFmpegDevices.DefaultNvidia)
                    {
                        // Check for NVIDIA device availability
                        if (!this.HasNvidiaDevice())
                        {
                            this.TryDowngradeHwDevices(engineParameters);
                        }
                    }

                    this.FFmpegInvokeInternal(engineParameters, status);
                    if (attemptDeviceFallbackUsed)
                    {
                        // The working device set is stored as its ToString form, so GetDevices
                        // parses it on the next encode and skips the failed steps.
                        this.MediaContext.AppSettings.AudiovisualSettings.EncoderSettings.HardwareDevice = engineParameters.Devices.ToString();
                    }

                    isSuccess = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown untouched so it is never mistaken for a device
                    // failure and retried.
                    throw;
                }
                catch (Exception x)
                {
                    bool isUnknownError = x is FFmpegEncoderException || x is FFmpegDecoderException;
                    if (isUnknownError)
                    {
                        attemptDeviceFallbackUsed = this.TryDowngradeHwDevices(engineParameters);
                    }

                    // The original exception is rethrown when it is not an encoder or decoder
                    // error, or when no further downgrade exists, for example from SoftwareOnly.
                    if (!(isUnknownError && attemptDeviceFallbackUsed))
                    {
                        throw;
                    }

                    Guard.Break();
                    attemptDeviceFallbackUsed = true;
                    Log.Warning("FFmpeg operation failed with error: " + x.ToString(), LogAspect.Media);
                    Log.Info("Retrying with downgraded decode/encode device...", LogAspect.Media);
                }

            }
        }

        /// <summary>
        /// Attempts to downgrade the current FFmpeg decode or encode device to a less hardware-dependent option.
        /// </summary>
        /// <param name="engineParameters">
        /// The engine parameters containing current device settings. This object is modified
        /// to use the downgraded device configuration.
        /// </param>
        /// <returns>
        /// <c>true</c> if a downgraded device was successfully applied; otherwise, <c>false</c>
        /// if no further downgrade is possible.
        /// </returns>
        private bool TryDowngradeHwDevices(EngineParameters engineParameters)
        {
            var current = engineParameters.Devices;
            if (current == FFmpegDevices.DefaultNvidia)
            {
                engineParameters.Devices = FFmpegDevices.DefaultIntel;
                return true;
            }
            else if (current == FFmpegDevices.DefaultIntel)
            {
                engineParameters.Devices = FFmpegDevices.MediaFoundation;
                return true;
            }
            else if (current == FFmpegDevices.MediaFoundation)
            {
                engineParameters.Devices = FFmpegDevices.SoftwareOnly;
                return true;
            }
            else if (current == FFmpegDevices.SoftwareOnly)
            {
                return false;
            }

            var decode = engineParameters.Devices.Decoder;
            var encode = engineParameters.Devices.Encoder;

            switch (decode)
            {
                case FFmpegDecodeDevice.Auto:
                    decode = FFmpegDecodeDevice.Dxva2;
                    break;
                case FFmpegDecodeDevice.Cuda:
                    decode = FFmpegDecodeDevice.Dxva2;
                    break;
                case FFmpegDecodeDevice.D3d11va:
                    decode = FFmpegDecodeDevice.Software;
                    break;
                case FFmpegDecodeDevice.Dxva2:
                    decode = FFmpegDecodeDevice.Software;
                    break;
                case FFmpegDecodeDevice.OpenCl:
                    decode = FFmpegDecodeDevice.Dxva2;
                    break;
                case FFmpegDecodeDevice.IntelQsv:
                    decode = FFmpegDecodeDevice.Software;
                    break;
                case FFmpegDecodeDevice.Vulkan:
                    decode = FFmpegDecodeDevice.Dxva2;
                    break;
            }

            if (decode != engineParameters.Devices.Decoder)
            {
                // Changing the decoder resets the output format to Default, so a Cuda output
                // format is not kept with a non-CUDA decoder.
                engineParameters.Devices = new FFmpegDevices(decode, FFmpegDecodeOutputFormat.Default, encode);
                return true;
            }

            switch (encode)
            {
                case FFmpegEncodeDevice.IntelQsv:
                    encode = FFmpegEncodeDevice.Software;
                    break;
                case FFmpegEncodeDevice.AmdAmf:
                    encode = FFmpegEncodeDevice.IntelQsv;
                    break;
                case FFmpegEncodeDevice.MediaFoundation:
                    encode = FFmpegEncodeDevice.IntelQsv;
                    break;
                case FFmpegEncodeDevice.Nvenc:
                    encode = FFmpegEncodeDevice.IntelQsv;
                    break;
            }

            if (encode != engineParameters.Devices.Encoder)
            {
                engineParameters.Devices = new FFmpegDevices(decode, engineParameters.Devices.DecoderOutputFormat, encode);
                return true;
            }
            // Neither part could move further, for example a Software decoder with a Software
            // encoder and a Copy output format.
            return false;
        }

        public ISystemInfo SystemInfo { get; }

        public IMediaContext MediaContext { get; }

        /// <summary>
        /// The provider is read through MediaContext on every access, and it turns output paths
        /// into file objects.
        /// </summary>
        public IMediaProvider MediaProvider => this.MediaContext.MediaProvider;

        public IFileManager FileManager { get; }

        /// <summary>
        /// Checks for the presence of an NVIDIA device on the system.
        /// </summary>
        /// <returns>
        /// <c>true</c> if an NVIDIA device is detected; otherwise, <c>false</c>.
        /// </returns>
        private bool HasNvidiaDevice()
        {
            // Normalize the names by:
            // 1. Converting to lower-case
            // 2. Filtering out nulls/whitespace
            var names = SystemInfo.DisplayAdapters
                .Select(a => a.Name?.ToLower())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToReadOnly();
            // With no named adapters the answer is false, so the caller moves off the NVIDIA
            // preset.
            if (names.Count == 0)
            {
                return false;
            }

            // Plain substring tests on the lowercased name; for example "NVIDIA GeForce RTX 3060"
            // matches on "nvidia".
            var nvidiaKeywords = new[] { "nvidia", "geforce", "rtx", "gtx" };
            foreach (var name in names)
            {
                foreach (var key in nvidiaKeywords)
                {
                    if (name.Contains(key))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs ffmpeg once and reads stderr line by line through one handler that logs each line,
        /// updates the status and records the first error. After exit it turns a recorded error, a
        /// bad exit code or cancellation into an exception. The output counts as created only if
        /// the file exists and is not empty.
        /// </summary>
        private void FFmpegInvokeInternal(EngineParameters engineParameters, IExecutionStatus status)
        {
            // New lines are inserted at the front, so index 0 is the latest line and index 1 the
            // one before it.
            var receivedMessagesLog = new List<string>();

            var startInfo = this.GenerateStartInfo(engineParameters);
            Process ffmpeg = null;

            // Both durations stay zero unless a video or image task sees a duration line.
            var totalMediaDuration = default(TimeSpan);
            var clipDuration = totalMediaDuration;
            var didError = false;
            var didCancel = false;
            var caughtException = default(Exception);

            StreamWriter logWriter = null;

            var fileCreated = false;
            var doOutputFile = engineParameters.OutputFile != null;

            // Declared before the lambda so that the handler can unsubscribe itself in its finally
            // block.
            DataReceivedEventHandler errorHandler = null;

            // Create the handler for receiving text from the console window.
            var handleMessageData = new DataReceivedEventHandler((sender, received) =>
            {
                // Cancellation is acted on only by killing ffmpeg here; the
                // OperationCanceledException is raised later, after WaitForExit returns.
                if (status.CancellationToken.IsCancellationRequested)
                {
                    KillFFmpegProcess(ffmpeg);
                }

                // A null line marks the end of the redirected stream.
                if (received.Data is null)
                {
                    return;
                }

                try
                {
                    receivedMessagesLog.Insert(0, received.Data);

                    logWriter.WriteLine(received.Data);

                    // Test data for video information
                    RegexEngine.TestVideo(received.Data, engineParameters);

                    // Test data for audio information
                    RegexEngine.TestAudio(received.Data, engineParameters);


                    // Test if duration has been displayed
                    var matchDuration = RegexEngine.Index[RegexEngine.Find.Duration].Match(received.Data);
                    if (matchDuration.Success == true)
                    {
                        // Only video and image tasks take their total duration from ffmpeg's
                        // output.
                        if (engineParameters.Task == FFmpegTask.EncodeVideo || engineParameters.Task == FFmpegTask.EncodeImages)
                        {
                            TimeSpan.TryParse(matchDuration.Groups[1].Value, out totalMediaDuration);
                            engineParameters.Metadata.Duration = totalMediaDuration;
                            clipDuration = totalMediaDuration;
                        }
                    }

                    // Test if our input data matches the conversion progress.
                    ConvertProgressEventArgs convertProgressData;
                    if (RegexEngine.IsProgressData(received.Data, out convertProgressData) == true)
                    {
                        var totalSeconds = (float)clipDuration.TotalSeconds;
                        var processedSeconds = (float)convertProgressData.ProcessedDuration.TotalSeconds;
                        // For audio or concatenation tasks clipDuration is zero, so any positive
                        // processed time divides to infinity and the value is clamped to 1.
                        var value = Math.Min(1f, processedSeconds / totalSeconds);
                        status.PercentComplete = value;
                    }
                    else
                    {
                        // Test if our input data matches the conversion complete.
                        ConversionCompleteEventArgs convertComplete;
                        if (RegexEngine.IsConvertCompleteData(received.Data, out convertComplete) == true)
                        {
                            status.PercentComplete = 1;
                        }
                        else
                        {
                            // Test if our input data matches an error.
                            String doErrorEvent;
                            RegexEngine.Find doErrorEventType;
                            // Encoder and decoder errors get their own exception types because
                            // FFmpegInvoke retries only those. Other error lines become a plain
                            // exception with a generic message when the text is empty or just
                            // "Conversion failed!".
                            if (RegexEngine.IsErrorData(received.Data, out doErrorEvent, out doErrorEventType) == true)
                            {
                                // Treat as exception
                                if (doErrorEventType == RegexEngine.Find.ErrorEncoder)
                                {
                                    throw new FFmpegEncoderException(doErrorEvent);
                                }
                                else if (doErrorEventType == RegexEngine.Find.ErrorWhileOpeningDecoder)
                                {
                                    throw new FFmpegDecoderException(doErrorEvent);
                                }

                                if (string.IsNullOrWhiteSpace(doErrorEvent) || doErrorEvent == "Conversion failed!")
                                {
                                    doErrorEvent = "The video encoder encountered an unknown error.";
                                }
                                throw new Exception(doErrorEvent);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        KillFFmpegProcess(ffmpeg);
                    }
                    catch (InvalidOperationException)
                    {
                        // Process already exited, nothing to do.
                    }
                    didCancel = true;
                    throw;
                }
                catch (Exception x)
                {
                    if (caughtException is null)
                    {
                        caughtException = x;
                    }

                    try
                    {
                        KillFFmpegProcess(ffmpeg);
                    }
                    catch (InvalidOperationException)
                    {
                        // Process already exited, nothing to do.
                    }
                }
                finally
                {
                    // After an error or cancellation the handler unsubscribes itself so that later
                    // lines are not processed.
                    if (didCancel || didError)
                    {
                        ffmpeg.ErrorDataReceived -= errorHandler;
                    }
                }
            });
            // Assigned after creation so the variable captured by the lambda refers to the handler
            // itself.
            errorHandler = handleMessageData;

            Stopwatch processTime = Stopwatch.StartNew();
            Log.Info($"Begin ffmpeg process. Arguments: '{startInfo.Arguments}' ({this})", LogAspect.Media);
            // Process.Start can return null; that case is raised inside the try below, so the
            // finally block still logs the end of the run.
            using var process = ffmpeg = Process.Start(startInfo);
            // A new GUID per run gives each run its own log file, placed in the directory of the
            // configured log path.
            string logFileName = $"EncodingLog-{engineParameters.Task}-{Guid.NewGuid():N}.txt";
            string logFilePath = Path.Combine(Path.GetDirectoryName(this.OblaRoContext.Paths.Log), logFileName);
            try
            {
                try
                {
                    caughtException = null;
                    if (ffmpeg is null)
                    {
                        throw new InvalidOperationException("FFmpeg process is not running.");
                    }

                    // The writer is created before the handler is attached, so the callback never
                    // sees a null logWriter.
                    logWriter = new StreamWriter(logFilePath);
                    logWriter.WriteLine($"{startInfo.FileName} {startInfo.Arguments}");
                    // Hook up events and prepare to watch for exit.
                    ffmpeg.ErrorDataReceived += errorHandler;

                    // Start watching for input and exit.
                    ffmpeg.BeginErrorReadLine();
                    // WaitForExit without a timeout also waits for the asynchronous stderr handler
                    // to drain, so every line has been parsed before the exit code is checked.
                    ffmpeg.WaitForExit();
                    ffmpeg.ErrorDataReceived -= errorHandler;

                    // This exit code is mapped to the encoder exception type so that FFmpegInvoke
                    // retries with a lower device.
                    if (ffmpeg.ExitCode == -1073740940)
                    {
                        var x = new FFmpegEncoderException("FFmpeg failed due to heap corruption.");
                        caughtException = x;
                    }
                    logWriter.WriteLine("Process exited with code " + ffmpeg.ExitCode);
                    // Exit codes 0 and 1 count as success unless an error was recorded; for
                    // example, exit code 1 with no error line returns normally.
                    if (ffmpeg.ExitCode != 0 && ffmpeg.ExitCode != 1 || caughtException is not null)
                    {
                        // Cancellation is checked before error handling, so a run killed by the
                        // callback ends as cancelled rather than failed.
                        if (status.CancellationToken.IsCancellationRequested)
                        {
                            didCancel = true;
                            status.ThrowIfCancellationRequested();
                        }

                        didError = true;
                        if (caughtException is not null)
                        {
                            throw caughtException;
                        }
                        else
                        {
                            // The message joins the exit code with the last two stderr lines in
                            // the order they arrived.
                            throw new Exception(ffmpeg.ExitCode + ": " + receivedMessagesLog[1] + receivedMessagesLog[0], caughtException);
                        }
                    }
                }
                finally
                {
                    // Disposed here so the log file is closed before it may be deleted below.
                    logWriter?.Dispose();
                }

                // An empty output file is treated as not created.
                fileCreated = doOutputFile && engineParameters.OutputFile.Exists;
                if (fileCreated && new FileInfo(engineParameters.OutputFile.Path).Length == 0)
                {
                    fileCreated = false;
                }
            }
            finally
            {
                processTime.Stop();
                var seconds = processTime.ElapsedMilliseconds / 1000f;
                // Reached even on exceptions, so a still-running ffmpeg is killed rather than left
                // behind.
                if (ffmpeg?.HasExited == false)
                {
                    KillFFmpegProcess(ffmpeg);
                }

                var resultType = didError ? "error" : (didCancel ? "cancelled" : "completed");
                Log.Info($"End ffmpeg process after {seconds:N0} sec. ({resultType}). ({this})", LogAspect.Media);
            }

            if (doOutputFile)
            {
                if (fileCreated)
                {
                    Log.Info($"Created output file: {engineParameters.OutputFile.Path} ({this})", LogAspect.Media);

                    // This code runs only when no exception was thrown, so the diagnostic log is
                    // kept for failed runs and for runs that created no file.
                    if (!didError || didCancel)
                    {
                        // Don't need to keep diagnostic log, if no failure occurred.
                        if (File.Exists(logFilePath))
                        {
                            try
                            {
                                File.Delete(logFilePath);
                            }
                            catch
                            { }
                        }
                    }
                }
                else
                {
                    Log.Info($"Did not create output file: {engineParameters.OutputFile.Path} ({this})", LogAspect.Media);
                }
            }
        }

        private ProcessStartInfo GenerateStartInfo(EngineParameters engineParameters)
        {
            var commandString = CommandBuilder.Serialize(engineParameters, this.MediaContext);
            Log.DebugOut(commandString);

            // Checked on every run, because the path was captured once at construction and may
            // point to a missing file.
            if (!File.Exists(this._ffmpegExePath))
            {
                throw new InvalidOperationException("Can't locate ffmpeg.");
            }

            var startInfo = new ProcessStartInfo
            {
                Arguments = "-nostdin -y -loglevel info " + commandString,
                FileName = this._ffmpegExePath,
                CreateNoWindow = true,
                RedirectStandardInput = false, // MUST be false; see https://ffmpeg.org/ffmpeg.html#toc-Main-options 
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath()
            };

            return startInfo;
        }
#endregion
    }
}
