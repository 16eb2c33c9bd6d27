/*
 * Holds the target settings for an audio/video encode (codecs, container format, bitrates, sample
 * rate, channels, frame rate, line count, aspect and free-form string options) and derives output
 * frame sizes from them. SetDefaultAudioQuality and SetDefaultVideoQuality fill the rate fields
 * from a codec choice, and GetScaledResolution and GetDefaultResolution turn VideoAspect and
 * VideoMaxLines into an even-sized frame. FillSerializableFields registers every property by
 * string key with the serializable base. Options passes through a data object using the
 * DictionaryDataObjectExtensions helpers at the end of the file. IsEquivalent compares only the
 * codecs, the format and the line count.
 */
using OblaRo.Extensions;
using OblaRo.Data;
using OblaRo.Spatial;
using System.Collections.Generic;

namespace OblaRo.Media
{
    public class AudiovisualEncodingParameters : SerializableObject<AudiovisualEncodingParameters>
    {
        public const int AudioSamplesPerSecond_48kHz = 48000;
        public const int AudioSamplesPerSecond_44_1kHz = 44100;
        /// <summary>
        /// Bitrates here are decimal thousands, so this is 224,000 bits per second.
        /// </summary>
        public const int AudioBitsPerSecond_224kbps = ( 224 * 1000);
        /// <summary>
        /// Equals 44,100 × 16, and SetDefaultAudioQuality pairs it with the 44.1 kHz rate for
        /// Pcm_s16le.
        /// </summary>
        public const int AudioBitsPerSecond_705_6kbps = ( 705_600);
        /// <summary>
        /// The three video rates double per tier: 1,024,000, 2,048,000 and 4,096,000 bits per
        /// second, chosen by line count in SetDefaultVideoQuality.
        /// </summary>
        public const int VideoBitsPerSecond_h264_480p = (1024 * 1000);
        public const int VideoBitsPerSecond_h264_720p = (2048 * 1000);
        public const int VideoBitsPerSecond_h264_1080p = (4096 * 1000);

        public const int VideoLines_1080p = 1080;
        public const int VideoLines_720p = 720;
        public const int VideoLines_480p = 480;
        public const int VideoLines_360p = 360;

        public AudiovisualEncodingParameters() : base(DataObjectType.Unknown)
        {
        }

        public AudioCodec AudioEncoding { get; set; }
        public VideoCodec VideoEncoding { get; set; }
        public AudiovisualFileFormat Format { get; set; }
        public int? AudioBitsPerSecond { get; set; }
        public int? AudioSamplesPerSecond { get; set; }
        public int? AudioChannels { get; set; }
        public int? VideoBitsPerSecond { get; set; }
        public FractionI? VideoFramesPerSecond { get; set; }
        public int? VideoMaxLines { get; set; }
        /// <summary>
        /// Aspect.Empty makes GetScaledResolution keep the source's own aspect, while
        /// GetDefaultResolution reads VideoAspect.Ratio whether empty or not.
        /// </summary>
        public Aspect VideoAspect { get; set; } = Aspect.Empty;
        /// <summary>
        /// Get-only and created once, so deserialization refills this same dictionary instead of
        /// replacing it.
        /// </summary>
        public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The source size comes back untouched only when no line count is set and the aspect is
        /// empty or equivalent to the source's. Otherwise the height becomes VideoMaxLines, or the
        /// source height if that is null, and the width is ratio × height. VideoMaxLines sets the
        /// height outright, so a value above the source height scales the frame up.
        /// </summary>
        public SizeI GetScaledResolution(SizeI sourceSize)
        {
            Aspect a = VideoAspect;
            int? l = VideoMaxLines;

            // An aspect that differs from the source still forces rescaling even with no line
            // count, using the source height.
            if( (a.IsEmpty || a.Ratio.IsEquivalent(sourceSize.Aspect.Ratio)) &&  (l == null))
                return sourceSize;

            float ratio = a.IsEmpty ? sourceSize.Aspect.Ratio : a.Ratio;
            int lines = (l ?? sourceSize.Height);
            // Example: a ratio of 1.5 and 330 lines gives a width of 495, which is then bumped to
            // 496, for a result of 496×330.
            int width = (ratio * lines).ToInt32();

            // reolutions expected to be even
            if (width.IsOdd()) width++;
            // The width was already computed from the odd height before this bump, so the final
            // ratio can drift by up to one line.
            if (lines.IsOdd()) lines++;

            return new SizeI(width, lines);
        }

        /// <summary>
        /// No source is involved: the height is VideoMaxLines, or 1080 if unset, and the width is
        /// VideoAspect.Ratio × height. For example, a ratio of 1.5 with no line count gives
        /// 1620×1080. Both sides are then rounded up to even.
        /// </summary>
        public SizeI GetDefaultResolution()
        {
            var ratio = VideoAspect.Ratio;
            int maxLines = VideoMaxLines ?? VideoLines_1080p;
            int width = (ratio * maxLines).ToInt32();

            // reolutions expected to be even
            if (width.IsOdd()) width++;
            if (maxLines.IsOdd()) maxLines++;
        
            return new SizeI(width, maxLines);
        }

        /// <summary>
        /// Only the sample rate and bitrate are written. AudioEncoding and AudioChannels stay as
        /// they were, and an enum value not listed in the switch leaves everything untouched.
        /// </summary>
        public void SetDefaultAudioQuality(AudioCodec encoding)
        {
            switch (encoding) {
                case AudioCodec.Pcm_s16le:
                    AudioSamplesPerSecond = AudioSamplesPerSecond_44_1kHz;
                    AudioBitsPerSecond = AudioBitsPerSecond_705_6kbps;
                    break;
                case AudioCodec.Aac:
                case AudioCodec.Mpeg1Layer2:
                case AudioCodec.Mpeg1Layer3:
                case AudioCodec.WindowsMediaAudio:
                case AudioCodec.WindowsMediaAudio2:
                case AudioCodec.WindowsMediaAudioPro:
                case AudioCodec.Unknown:
                case AudioCodec.Other:
                    AudioSamplesPerSecond = AudioSamplesPerSecond_48kHz;
                    AudioBitsPerSecond = AudioBitsPerSecond_224kbps;
                    break;
            }
        }

        /// <summary>
        /// For each listed codec, the frame rate is set to FrameRates.Ntsc and the bitrate is
        /// chosen by the lines tier. lines only picks the tier unless setMaxLines is true, in which
        /// case it is also stored in VideoMaxLines. VideoEncoding is set afterward for every codec,
        /// including unlisted ones whose rates are left unchanged.
        /// </summary>
        public void SetDefaultVideoQuality(VideoCodec encoding, int lines, bool setMaxLines = false)
        {
            switch (encoding) {
                case VideoCodec.Avc:
                case VideoCodec.H265:
                case VideoCodec.Mpeg1:
                case VideoCodec.MsMpeg4v3:
                case VideoCodec.Vc1:
                case VideoCodec.WindowsMediaVideo:
                case VideoCodec.WindowsMediaVideo9:
                case VideoCodec.Other:
                case VideoCodec.Unknown:
                    if(setMaxLines) VideoMaxLines = lines;
                    VideoFramesPerSecond = FrameRates.Ntsc;

                    // The tiers use >=, so 900 lines falls in the 720p tier, and 480, 360 and
                    // anything lower all get the 480p rate.
                    if (lines >= VideoLines_1080p) {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_1080p;
                    } else if (lines >= VideoLines_720p) {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_720p;
                    } else {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_480p;
                    }
                    break;
            }

            VideoEncoding = encoding;
        }

        /// <summary>
        /// The tolerance is not used, and bitrates, sample rate, channels, frame rate, aspect and
        /// options are ignored. Two parameter sets that differ only in those fields count as
        /// equivalent, and any object of another type is not.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is AudiovisualEncodingParameters p) {
                if (AudioEncoding != p.AudioEncoding 
                    || VideoEncoding != p.VideoEncoding
                    || Format != p.Format
                    || VideoMaxLines != p.VideoMaxLines)
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// The base fields are registered first, and then each property is added by a string key
        /// with a getter and a setter lambda. The keys are separate literals, so renaming a
        /// property does not change its key here.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The Options getter converts the dictionary to a data object. The setter clears and
            // refills the existing dictionary because Options has no setter, and a null value
            // leaves it empty.
            fields.ForType<AudiovisualEncodingParameters>()
                .Add("AudioEncoding", r => r.AudioEncoding, (r, v) => r.AudioEncoding = v)
                .Add("VideoEncoding", r => r.VideoEncoding, (r, v) => r.VideoEncoding = v)
                .Add("Format", r => r.Format, (r, v) => r.Format = v)
                .Add("AudioBitsPerSecond", r => r.AudioBitsPerSecond, (r, v) => r.AudioBitsPerSecond = v)
                .Add("AudioSamplesPerSecond", r => r.AudioSamplesPerSecond, (r, v) => r.AudioSamplesPerSecond = v)
                .Add("AudioChannels", r => r.AudioChannels, (r, v) => r.AudioChannels = v)
                .Add("VideoBitsPerSecond", r => r.VideoBitsPerSecond, (r, v) => r.VideoBitsPerSecond = v)
                .Add("VideoFramesPerSecond", r => r.VideoFramesPerSecond, (r, v) => r.VideoFramesPerSecond = v)
                .Add("VideoMaxLines", r => r.VideoMaxLines, (r, v) => r.VideoMaxLines = v)
                .Add("VideoAspect", r => r.VideoAspect, (r, v) => r.VideoAspect = v)
                .Add("Options", r => r.Options?.ToDataObject(), (r, v) => { r.Options.Clear(); v?.CopyTo(r.Options); });
        }
    }

    /// <summary>
    /// Converts between a string-to-string dictionary and an IDataObject in both directions for
    /// Options serialization.
    /// </summary>
    public static class DictionaryDataObjectExtensions
    {
        /// <summary>
        /// Each pair is copied into a new DataObject with Set.
        /// </summary>
        public static IDataObject ToDataObject(this IDictionary<string, string> d)
        {
            var o = new DataObject();
            foreach (var kvp in d) {
                o.Set(kvp.Key, kvp.Value);
            }
            return o;
        }

        /// <summary>
        /// Merges into the existing dictionary: keys absent from d are kept, and keys present in
        /// both are overwritten.
        /// </summary>
        public static void CopyTo(this IDataObject d, IDictionary<string, string> dictionary)
        {
            foreach (var kvp in d.Values) {
                // Only values that TryGetString can read as a string are copied, and any other
                // value is skipped silently.
                if (kvp.Value.TryGetString(out string str)) {
                    if (!dictionary.ContainsKey(kvp.Key)) {
                        dictionary.Add(kvp.Key, str);
                    } else {
                        dictionary[kvp.Key] = str;
                    }
                }
            }
        }
    }
}
