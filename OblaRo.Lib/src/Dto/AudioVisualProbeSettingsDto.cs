/*
 * Saves and restores audiovisual probe settings, carrying only the FFprobe path, which is read
 * only from FFprobeSettings sources. CopyTo writes it only to an FFprobeSettings destination and
 * only when a path was stored; any other destination type is left unchanged.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto
{
    [XmlType("AudioVisualProbeSettings")]
    public class AudioVisualProbeSettingsDto : CreateableDto<AudiovisualProbeSettings>
    {
        public AudioVisualProbeSettingsDto() : base("AudiovisualProbeSettings")
        { }

        public AudioVisualProbeSettingsDto(AudiovisualProbeSettings s) : base(s)
        {
            if (s is FFprobeSettings ffprobe)
            {
                FFprobePath = ffprobe.FFprobePath;
            }
        }

        public override void CopyTo(AudiovisualProbeSettings destination, bool deepCopy = false)
        {
            if (destination is FFprobeSettings ffprobe)
            {
                if (FFprobePath != null)
                {
                    ffprobe.FFprobePath = FFprobePath;
                }
            }
        }

        public string FFprobePath { get; set; }
    }
}
