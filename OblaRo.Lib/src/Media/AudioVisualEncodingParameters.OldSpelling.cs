using System.Collections.Generic;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    /// <summary>
    /// Encoding settings for one output. Equivalence looks only at codecs, format and max lines,
    /// while a copy carries every setting, the options included.
    /// </summary>
    public class AudioVisualEncodingParameters : ConstructibleObject<AudioVisualEncodingParameters>
    {
        public AudioCodec AudioEncoding { get; set; }

        public VideoCodec VideoEncoding { get; set; }

        public AudioVisualFileFormat Format { get; set; }

        public int? AudioBitsPerSecond { get; set; }

        public int? AudioSamplesPerSecond { get; set; }

        public int? AudioChannels { get; set; }

        public int? VideoBitsPerSecond { get; set; }

        /// <summary>
        /// Pixel aspect ratio of the resulting video.
        /// </summary>
        public Aspect VideoAspect { get; set; } = Aspect.Empty;

        /// <summary>
        /// Frames per second.
        /// </summary>
        public FractionI? VideoFramesPerSecond { get; set; }

        /// <summary>
        /// Maximum pixel lines of the resulting video stream.
        /// </summary>
        public int? VideoMaxLines { get; set; }

        /// <summary>
        /// Calculates the video resolution based on the current settings.
        /// </summary>
        /// <param name="sourceSize"></param>
        /// <returns>The resolution that will be produced on encoding.</returns>
        public SizeI GetResolution(SizeI sourceSize)
        {
            var aspect = VideoAspect;
            var maxLines = VideoMaxLines;

            // An empty aspect or one matching the source, with no line cap, leaves the size
            // unchanged, so the source size is returned as is.
            if ((aspect.IsEmpty || aspect.Ratio.IsEquivalent(sourceSize.Aspect))
                && !maxLines.HasValue)
            {
                return sourceSize;
            }

            float w = 0;
            int h = 0;

            // The width comes from height times aspect ratio. For example, a ratio of 16/9 with
            // 720 lines gives 1280 by 720.
            w = aspect.IsEmpty ? sourceSize.Aspect.Ratio : aspect.Ratio;
            // With no line cap the source height is kept, so only the aspect changes the width.
            h = maxLines.HasValue ? maxLines.Value : sourceSize.Height;

            // The width is rounded by ToInt32 on the float product, so non-integral ratios can
            // give a width off by one pixel from an exact value.
            return new SizeI((h * w).ToInt32(), h);
        }

        /// <summary>
        /// A dictionary for codec- or container-specific options.
        /// </summary>
        public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();

        /// <summary>
        /// If the specified codec is audio then this sets audio-quality properties to
        /// reasonable defaults.
        /// </summary>
        /// <param name="encoding"></param>
        public void SetDefaultAudioQuality(AudioCodec encoding)
        {
            // Every listed codec gets the same defaults. A codec value not listed here leaves the
            // audio settings untouched.
            switch (encoding)
            {
                case AudioCodec.Unknown:
                case AudioCodec.Aac:
                case AudioCodec.Mpeg1Layer2:
                case AudioCodec.Mpeg1Layer3:
                case AudioCodec.WindowsMediaAudio:
                case AudioCodec.WindowsMediaAudio2:
                case AudioCodec.WindowsMediaAudioPro:
                case AudioCodec.Other:
                    this.AudioSamplesPerSecond = 48000;
                    this.AudioBitsPerSecond = 224000;
                    break;
            }
        }

        /// <summary>
        /// If the specified codec is video then this sets video-quality and word-size
        /// properties to reasonable defaults.
        /// </summary>
        /// <param name="encoding"></param>
        /// <param name="lines"></param>
        public void SetDefaultVideoQuality(VideoCodec encoding, int lines, bool setMaxLines = false)
        {
            switch (encoding)
            {
                case VideoCodec.Unknown:
                case VideoCodec.Avc:
                case VideoCodec.H265:
                case VideoCodec.Mpeg1:
                case VideoCodec.MsMpeg4v3:
                case VideoCodec.Vc1:
                case VideoCodec.WindowsMediaVideo:
                case VideoCodec.WindowsMediaVideo9:
                case VideoCodec.Other:
                    // The line count drives the bitrate whether or not it is stored as the cap, so
                    // a caller can pick a quality tier without limiting the resolution.
                    if (setMaxLines)
                    {
                        VideoMaxLines = lines;
                    }
                    VideoFramesPerSecond = FrameRates.Ntsc;
                    // Tiers are 1080 lines or more at 4 Mbit/s, 720 to 1079 at 2 Mbit/s, and
                    // anything lower, zero included, at 1 Mbit/s.
                    if (lines >= 1080)
                    {
                        VideoBitsPerSecond = 4000000;
                    }
                    else if (lines >= 720)
                    {
                        VideoBitsPerSecond = 2000000;
                    }
                    else
                    {
                        VideoBitsPerSecond = 1000000;
                    }
                    break;
            }

            // The codec is assigned even when no case matched, so an unlisted codec is still
            // recorded without its quality defaults.
            VideoEncoding = encoding;
        }

        /// <summary>
        /// Returns true if the other object is an <see cref="AudioVisualEncodingParameters"/>
        /// object with the same values for all of the audio codec, video codec, format, and
        /// max lines properties.
        /// </summary>
        /// <param name="other">The object to test for equivalence.</param>
        /// <param name="tolerance">A tolerance to use for floating point comparisons. May be null.</param>
        /// <returns>True if all of the audio codec, video codec, format, and max lines properties
        /// are the same on the two objects.</returns>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            var o = other as AudioVisualEncodingParameters;
            if (o != null)
            {
                // Bitrates, sample rate, channels, frame rate, aspect and options are ignored
                // here, so two objects that differ only in those count as equivalent.
                if (AudioEncoding != o.AudioEncoding
                    || VideoEncoding != o.VideoEncoding
                    || Format != o.Format
                    || VideoMaxLines != o.VideoMaxLines)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        public override void CopyTo(AudioVisualEncodingParameters destination, bool deepCopy = false)
        {
            destination.Format = Format;
            destination.AudioEncoding = AudioEncoding;
            destination.VideoEncoding = VideoEncoding;
            destination.AudioSamplesPerSecond = AudioSamplesPerSecond;
            destination.AudioBitsPerSecond = AudioBitsPerSecond;
            destination.AudioChannels = AudioChannels;
            destination.VideoBitsPerSecond = VideoBitsPerSecond;
            destination.VideoFramesPerSecond = VideoFramesPerSecond;
            destination.VideoMaxLines = VideoMaxLines;
            destination.VideoAspect = VideoAspect;
            // The destination's options are cleared first, so that keys already there neither
            // survive the copy nor make Add throw on a duplicate.
            destination.Options.Clear();
            foreach (var kvp in Options)
            {
                destination.Options.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
