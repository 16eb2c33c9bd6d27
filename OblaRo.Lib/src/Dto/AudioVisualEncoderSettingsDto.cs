/*
 * Saves and restores audiovisual encoder settings: the encoding parameters as a nested DTO, the
 * hardware device name, its options as name/value pairs, and the FFmpeg path when the settings are
 * FFmpegEncoderSettings. CopyTo writes each value into an existing settings object only when the
 * DTO holds one.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Dto
{
    [XmlType("AudioVisualEncoderSettings")]
    public class AudioVisualEncoderSettingsDto : CreateableDto<AudiovisualEncoderSettings>
    {
        public AudioVisualEncoderSettingsDto() : base("AudiovisualEncoderSettings")
        { }

        public AudioVisualEncoderSettingsDto(AudiovisualEncoderSettings s) : base(s, "AudiovisualEncoderSettings")
        {
            if (s is FFmpegEncoderSettings ffmpeg)
            {
                FFmpegPath = ffmpeg.FFmpegPath;
            }

            EncodingParameters = new AudioVisualEncodingParametersDto(s.EncodingParameters);
            HardwareDevice = s.HardwareDevice;
            HardwareDeviceOptions = s.HardwareDeviceOptions.GetOptions().SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
        }

        public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
        {
            // FFmpegPath is written only to FFmpeg encoders and only when one was stored, so other
            // encoder types ignore it.
            if (destination is FFmpegEncoderSettings ffmpeg)
            {
                if (FFmpegPath != null)
                {
                    ffmpeg.FFmpegPath = FFmpegPath;
                }
            }

            // The parameters DTO is first turned into a new object, which is then copied into the
            // destination's existing EncodingParameters rather than replacing that reference.
            if (EncodingParameters.TryCreate(out var parameters))
            {
                parameters.CopyTo(destination.EncodingParameters, true);
            }

            if (HardwareDevice != null)
            {
                destination.HardwareDevice = HardwareDevice;
            }

            if (OptionDto.TryCreateEach(HardwareDeviceOptions, out var options))
            {
                destination.HardwareDeviceOptions.SetItems(options);
            }
        }

        public string FFmpegPath { get; set; }
        public AudioVisualEncodingParametersDto EncodingParameters { get; set; }
        public string HardwareDevice { get; set; }
        [XmlArray("HardwareDeviceOptions"), XmlArrayItem("HardwareDeviceOption")]
        public OptionDto<string>[] HardwareDeviceOptions { get; set; }
    }
}
