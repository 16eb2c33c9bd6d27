namespace OblaRo.Media;

/// <summary>
/// What FFmpeg's log tells about the input of one run. <see cref="RegexEngine"/> fills it line by
/// line while the run goes; the first stream of each kind (the input's) is kept.
/// </summary>
internal sealed class FFmpegAudiovisualMetadata
{
    /// <summary>
    /// The input duration from the "Duration:" line.
    /// </summary>
    public TimeSpan Duration { get; set; }

    public VideoMetadata Video { get; } = new();

    public AudioMetadata Audio { get; } = new();

    internal sealed class VideoMetadata
    {
        /// <summary>
        /// Codec name, for example "h264"; null until a video stream line is read.
        /// </summary>
        public string? Format { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public double Fps { get; set; }

        /// <summary>
        /// The negative start time of the input, when it has one.
        /// </summary>
        public TimeSpan TimestampOffset { get; set; }
    }

    internal sealed class AudioMetadata
    {
        /// <summary>
        /// Codec name, for example "aac"; null until an audio stream line is read.
        /// </summary>
        public string? Format { get; set; }

        public int SamplesPerSecond { get; set; }

        /// <summary>
        /// Channel layout as FFmpeg names it, for example "mono" or "stereo".
        /// </summary>
        public string? ChannelLayout { get; set; }
    }
}
