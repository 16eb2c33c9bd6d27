/*
 * An immutable triple of decode device, decode output format and encode device, with value
 * equality. Its "Decoder,Format,Encoder" string form is what the settings store and what TryParse
 * reads back. The four static presets form the fallback chain used by the encoder.
 */
using System;

namespace OblaRo.Windows.Media
{
    public readonly struct FFmpegDevices : IEquatable<FFmpegDevices>
    {
        public FFmpegDevices(FFmpegDecodeDevice decoder, FFmpegDecodeOutputFormat decoderOutputFormat, FFmpegEncodeDevice encoder)
        {
            this.Decoder = decoder;
            this.DecoderOutputFormat = decoderOutputFormat;
            this.Encoder = encoder;
        }

        /// <summary>
        /// For example DefaultNvidia becomes "Software,Cuda,Nvenc".
        /// </summary>
        public override string ToString() => $"{this.Decoder},{this.DecoderOutputFormat},{this.Encoder}";

        public override bool Equals(object obj) => obj is FFmpegDevices o ? this.Equals(o) : false;

        public bool Equals(FFmpegDevices f) =>
            this.Decoder == f.Decoder &&
            this.DecoderOutputFormat == f.DecoderOutputFormat &&
            this.Encoder == f.Encoder;

        /// <summary>
        /// Hashing the same string that defines equality gives equal values equal hash codes.
        /// </summary>
        public override int GetHashCode() => this.ToString().GetHashCode();

        public FFmpegDecodeDevice Decoder { get; }

        public FFmpegDecodeOutputFormat DecoderOutputFormat { get; }

        public FFmpegEncodeDevice Encoder { get; }

        /// <summary>
        /// default(FFmpegDevices) equals SoftwareOnly, because the first member of each enum is
        /// zero.
        /// </summary>
        public static FFmpegDevices DefaultNvidia { get; } = new FFmpegDevices(FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Cuda, FFmpegEncodeDevice.Nvenc);

        public static FFmpegDevices DefaultIntel { get; } = new FFmpegDevices(FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.IntelQsv);

        public static FFmpegDevices MediaFoundation { get; } = new FFmpegDevices(FFmpegDecodeDevice.Dxva2, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.MediaFoundation);

        public static FFmpegDevices SoftwareOnly { get; } = new FFmpegDevices(FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.Software);

        /// <summary>
        /// On failure the output is SoftwareOnly. Null input, or input without exactly three
        /// comma-separated parts, fails. Enum.TryParse is case-sensitive here and also accepts
        /// numeric text. Example: "Dxva2,Default,MediaFoundation" yields a value equal to the
        /// MediaFoundation preset.
        /// </summary>
        public static bool TryParse(string s, out FFmpegDevices devices)
        {
            devices = FFmpegDevices.SoftwareOnly;
            var parts = s?.Split(',');
            if (!(parts?.Length == 3))
            {
                return false;
            }

            if (!Enum.TryParse<FFmpegDecodeDevice>(parts[0], out var decode))
            {
                return false;
            }

            if (!Enum.TryParse<FFmpegDecodeOutputFormat>(parts[1], out var decodeFormat))
            {
                return false;
            }

            if (!Enum.TryParse<FFmpegEncodeDevice>(parts[2], out var encode))
            {
                return false;
            }

            devices = new FFmpegDevices(decode, decodeFormat, encode);
            return true;
        }

        /// <summary>
        /// Both operators delegate to Equals, so presets compare by content rather than by
        /// instance.
        /// </summary>
        public static bool operator ==(FFmpegDevices a, FFmpegDevices b) => a.Equals(b);

        public static bool operator !=(FFmpegDevices a, FFmpegDevices b) => a.Equals(b) == false;
    }
}
