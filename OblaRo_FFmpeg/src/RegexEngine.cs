using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaRo.Media;

/// <summary>
/// Reads FFmpeg's log lines (stderr at log level info): input duration and streams, progress,
/// the final report and the errors that end a run.
/// </summary>
internal static class RegexEngine
{
    internal enum Find
    {
        Duration,
        NegativeStart,
        VideoStream,
        AudioStream,
        ConvertProgress,
        ConvertComplete,
        ErrorEncoder,
        ErrorWhileOpeningDecoder,
        Error
    }

    private const string Time = @"-?\d+:\d{2}:\d{2}(?:\.\d+)?";

    // Progress and final report differ only in "size=" and "Lsize=" (put in for {0}; Time's {2} rules
    // out string.Format); \b keeps the progress pattern
    // off the final one.
    private const string Report =
        @"(?:frame=\s*(?<frame>\d+)\s+fps=\s*(?<fps>[\d.]+)\s.*?)?{0}=\s*(?:(?<size>\d+)\s*(?:kB|KiB)|N/A)\s+" +
        @"time=\s*(?:(?<time>" + Time + @")|N/A)\s+bitrate=\s*(?:(?<bitrate>[\d.]+)\s*kbits/s|N/A)";

    /// <summary>
    /// Group 1 of <see cref="Find.Duration"/> is the duration text, for example "00:00:05.00".
    /// </summary>
    internal static IReadOnlyDictionary<Find, Regex> Index { get; } = new Dictionary<Find, Regex>
    {
        [Find.Duration] = new(@"Duration: (\d+:\d{2}:\d{2}(?:\.\d+)?)", RegexOptions.Compiled),
        [Find.NegativeStart] = new(@"Duration: .*?, start: (?<start>-\d+(?:\.\d+)?)", RegexOptions.Compiled),
        [Find.VideoStream] = new(@"Stream #\d+:\d+.*?: Video: (?<format>\w+).*?, \w+(?:\([^)]*\))?, (?<width>\d+)x(?<height>\d+)(?:.*?(?<fps>[\d.]+) fps)?", RegexOptions.Compiled),
        [Find.AudioStream] = new(@"Stream #\d+:\d+.*?: Audio: (?<format>\w+).*?, (?<rate>\d+) Hz, (?<layout>[^,]+)", RegexOptions.Compiled),
        [Find.ConvertProgress] = new(Report.Replace("{0}", @"\bsize"), RegexOptions.Compiled),
        [Find.ConvertComplete] = new(Report.Replace("{0}", "Lsize"), RegexOptions.Compiled),
        [Find.ErrorEncoder] = new(@"Error while opening encoder.*|Unknown encoder '[^']*'|Encoder not found.*", RegexOptions.Compiled),
        [Find.ErrorWhileOpeningDecoder] = new(@"Error while opening decoder.*|Device setup failed for decoder.*", RegexOptions.Compiled),
        [Find.Error] = new(@"^(?:Conversion failed!|Error initializing complex filters\.|Error splitting the argument list.*|(?!Error while decoding).+: (?:No such file or directory|Invalid data found when processing input|Permission denied))$", RegexOptions.Compiled),
    };

    /// <summary>
    /// Keeps the first video stream line (the input's) in the run's metadata.
    /// </summary>
    internal static void TestVideo(string text, FFmpegAudiovisualEncoder.EngineParameters engineParameters)
    {
        var video = engineParameters.Metadata.Video;
        var m = Index[Find.VideoStream].Match(text);
        if (!m.Success || video.Format is not null)
            return;

        video.Format = m.Groups["format"].Value;
        video.Width = int.Parse(m.Groups["width"].Value, CultureInfo.InvariantCulture);
        video.Height = int.Parse(m.Groups["height"].Value, CultureInfo.InvariantCulture);
        if (m.Groups["fps"].Success)
            video.Fps = double.Parse(m.Groups["fps"].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the first audio stream line (the input's) in the run's metadata.
    /// </summary>
    internal static void TestAudio(string text, FFmpegAudiovisualEncoder.EngineParameters engineParameters)
    {
        var audio = engineParameters.Metadata.Audio;
        var m = Index[Find.AudioStream].Match(text);
        if (!m.Success || audio.Format is not null)
            return;

        audio.Format = m.Groups["format"].Value;
        audio.SamplesPerSecond = int.Parse(m.Groups["rate"].Value, CultureInfo.InvariantCulture);
        audio.ChannelLayout = m.Groups["layout"].Value.Trim();
    }

    /// <summary>
    /// True for a "Duration:" line whose start time is below zero; negTs is that (negative) start.
    /// </summary>
    internal static bool IsNegativeVideoTimestamp(string text, out TimeSpan negTs)
    {
        var m = Index[Find.NegativeStart].Match(text);
        negTs = m.Success
            ? TimeSpan.FromSeconds(double.Parse(m.Groups["start"].Value, CultureInfo.InvariantCulture))
            : TimeSpan.Zero;
        return m.Success;
    }

    internal static bool IsProgressData(string text, out ConvertProgressEventArgs progressData)
    {
        progressData = null!;
        if (!TryReadReport(Find.ConvertProgress, text, out var processed, out var frame, out var fps, out var sizeKb, out var bitrate))
            return false;

        progressData = new ConvertProgressEventArgs(processed, TimeSpan.Zero, frame, fps, sizeKb, bitrate);
        return true;
    }

    internal static bool IsConvertCompleteData(string text, out ConversionCompleteEventArgs completeData)
    {
        completeData = null!;
        if (!TryReadReport(Find.ConvertComplete, text, out var processed, out var frame, out var fps, out var sizeKb, out var bitrate))
            return false;

        completeData = new ConversionCompleteEventArgs(processed, TimeSpan.Zero, frame, fps, sizeKb, bitrate);
        return true;
    }

    /// <summary>
    /// Encoder and decoder failures come first, so the caller can fall back to other devices;
    /// message is the matched text.
    /// </summary>
    internal static bool IsErrorData(string text, out string? message, out Find find)
    {
        foreach (var f in new[] { Find.ErrorEncoder, Find.ErrorWhileOpeningDecoder, Find.Error })
        {
            var m = Index[f].Match(text.Trim());
            if (m.Success)
            {
                message = m.Value;
                find = f;
                return true;
            }
        }

        message = null;
        find = default;
        return false;
    }

    private static bool TryReadReport(Find find, string text, out TimeSpan processed, out long frame, out double fps, out int sizeKb, out double? bitrate)
    {
        var m = Index[find].Match(text);
        processed = m.Groups["time"].Success ? ParseTime(m.Groups["time"].Value) : TimeSpan.Zero;
        frame = m.Groups["frame"].Success ? long.Parse(m.Groups["frame"].Value, CultureInfo.InvariantCulture) : 0;
        fps = m.Groups["fps"].Success ? double.Parse(m.Groups["fps"].Value, CultureInfo.InvariantCulture) : 0;
        sizeKb = m.Groups["size"].Success ? int.Parse(m.Groups["size"].Value, CultureInfo.InvariantCulture) : 0;
        bitrate = m.Groups["bitrate"].Success ? double.Parse(m.Groups["bitrate"].Value, CultureInfo.InvariantCulture) : null;
        return m.Success;
    }

    /// <summary>
    /// FFmpeg writes hours past 23 ("26:03:10.50"), which TimeSpan.Parse refuses.
    /// </summary>
    private static TimeSpan ParseTime(string text)
    {
        var negative = text.StartsWith("-", StringComparison.Ordinal);
        var parts = text.TrimStart('-').Split(':');
        var value = TimeSpan.FromHours(int.Parse(parts[0], CultureInfo.InvariantCulture))
                    + TimeSpan.FromMinutes(int.Parse(parts[1], CultureInfo.InvariantCulture))
                    + TimeSpan.FromSeconds(double.Parse(parts[2], CultureInfo.InvariantCulture));
        return negative ? -value : value;
    }
}
