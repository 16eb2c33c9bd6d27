using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using OblaRo.Extensions;
using OblaRo.IO;
using System.Text.Json;
using System.Linq;
using OblaRo.Settings;
using OblaRo.Services;

namespace OblaRo.Media;

/// <summary>
/// <see cref="IAudiovisualProbe"/> provider that uses <strong>ffprobe</strong> for media analysis.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Shared, typeof(IAudiovisualProbe))]
public class FFprobe : ServiceBase, IAudiovisualProbe
{
    /// <summary>
    /// Keyed by the path string exactly as passed, so different spellings of one file get separate
    /// entries. The service is registered as shared, so callers share this cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAudiovisualInfo> _cache = new();
    
    public FFprobe(FFprobeSettings settings, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        Settings = settings;
    }

    private FFprobeSettings Settings { get; }

    /// <inheritdoc />
    public IAudiovisualInfo GetMediaInfo(string filePath, CancellationToken token = default)
    {
        return GetMediaInfo(filePath, false, token);
    }

    public IAudiovisualInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default)
    {
        if (!OblaRoContext.FileManager.IsFile(filePath))
        {
            throw new FileNotFoundException("Input file not found", filePath);
        }

        string? ffprobePath = Settings.FFprobePath;

        // Checked before the cache lookup, so an unset ffprobe path throws even when a cached
        // result exists.
        if(string.IsNullOrWhiteSpace(ffprobePath))
        {
            throw new Exception("ffprobe path not set");
        }

         ffprobePath = OblaRoContext.Paths.GetLibraryPath(ffprobePath);
         ffprobePath = OblaRoContext.FileManager.PreparePath(ffprobePath, PathPrepareFlags.PreferShortNames | PathPrepareFlags.IsExecutable);

        if(!forceRefresh && TryGetCachedInfo(filePath, out var cachedInfo))
        {
            return cachedInfo;
        }

        using var process = Process.Start(CreateStartInfo(ffprobePath, filePath));
        process.BeginErrorReadLine();
        // The token is checked only here and on a failed exit. A running ffprobe is not stopped by
        // it.
        token.ThrowIfCancellationRequested();


        // Stdout is read fully before WaitForExit, so a full output pipe cannot stall the child
        // process.
        string json = process.StandardOutput.ReadToEnd();

        try
        {
            var deserialized = JsonSerializer.Deserialize<FFprobeInfo>(json);
            process.WaitForExit();

            // Exit code 0 counts as success; any other code is an error.
            if (process.ExitCode != 0)
            {
                // If cancellation was requested, the caller gets OperationCanceledException
                // instead of the exit-code error.
                token.ThrowIfCancellationRequested();
                throw new Exception($"ffprobe failed with code {process.ExitCode}");
            }

            process.Close();

            if(deserialized is null)
            {
                throw new Exception("Failed deserialization.");
            }
            
            // Used only for the log line below.
            var path = Path.Combine(Path.GetDirectoryName(filePath)!, Path.GetFileName(filePath));

            var audioCodec = deserialized.AudioStream?.CodecName ?? "no audio";
            var videoCodec = deserialized.VideoStream?.CodecName ?? "no video";
            var container = deserialized.Format?.FormatName ?? "unknown format";

            Log.Info($"[ {videoCodec} | {audioCodec} | {container} ] {path}");

            var result = deserialized.ToAudiovisualInfo(filePath);

            // Removing first lets TryAdd replace an older entry. A concurrent caller may add
            // between these two calls, and then TryAdd keeps their entry.
            _cache.TryRemove(filePath, out _);
            _cache.TryAdd(filePath, result);

            return result;
        }
        catch(Exception e)
        {
            // Logs the raw JSON for any failure here, including the exit-code and null checks,
            // then rethrows unchanged.
            Log.Info($"Failed to probe media: '{e.Message}'; JSON='{json}'");
            throw;
        }
    }

    /// <summary>
    /// Checks for and validates cached instances <see cref="IAudiovisualInfo"/> by first checking
    /// path, then checking the file size of the file to detect any changes.
    /// </summary>
    private bool TryGetCachedInfo(string path, out IAudiovisualInfo info)
    {
        if(!_cache.TryGetValue(path, out info!))
        {
            return false;
        }

        var file = new FileInfo(path);

        // Only length is compared against the size parsed from ffprobe, so an edit that keeps the
        // file size still returns the cached info.
        if(info.Bytes != file.Length)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates the <see cref="ProcessStartInfo"/> for use when probing media file information.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    private static ProcessStartInfo CreateStartInfo(string ffprobePath, string mediaPath)
    {
        if(!File.Exists(ffprobePath))
        {
            throw new InvalidOperationException("Can't locate ffprobe.");
        }

        // https://github.com/FFmpeg/FFmpeg/blob/master/doc/ffprobe.xsd
        string[] args =
        {
            "-v", "error", // logging to stderr
            "-hide_banner", // hide console branding
            "-show_streams", // show streams
            "-show_format", // show format
            "-print_format", "json" // to JSON
        };

        // The JSON arrives on stdout.
        var startInfo = new ProcessStartInfo
        {
            FileName = ffprobePath,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
        };

        // The media path goes last, after all options, quoted so a path with spaces stays one
        // argument (netstandard2.0 has no ArgumentList).
        startInfo.Arguments = string.Join(" ", args) + $" \"{mediaPath}\"";

        return startInfo;
    }
}
