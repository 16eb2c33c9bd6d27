/*
 * Sets the Windows default application settings. SetDefaults runs the base defaults and then fills
 * the audiovisual player, encoder and probe choices. Each choice is offered as a single-entry
 * option list whose value also becomes the current setting. CloneEmpty returns a new instance that
 * shares the serializer and context.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Widgets;
using static OblaRo.ServiceRegistrationAttribute;

namespace OblaRo.Windows.Settings
{
    [OblaRo.ServiceRegistrationAttribute(instanceScope: transient, typeof(IAppSettings))]
    public class WindowsAppSettings : AppSettings
    {
        public WindowsAppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext) : base(serializer, oblaRoContext)
        { }

        public override void SetDefaults()
        {
            // The base defaults run first, so any audiovisual values the base sets are replaced by
            // the Windows ones below.
            base.SetDefaults();

            SetAvPlaybackSettingDefaults();
            SetAvEncoderSettingDefaults();
            SetProbeSettingDefaults();
        }


        protected void SetAvPlaybackSettingDefaults()
        {
            var lavPlayerOption = new Option<AudiovisualPlayerSettings>("LAV Filters 0.78 (default)",
                new LavPlayerSettings());

            // The list is cleared before the entries are added, so only the two listed renderers
            // remain, whatever the settings constructor filled in.
            lavPlayerOption.Value.VideoRendererOptions.Clear();
            lavPlayerOption.Value.VideoRendererOptions.Add(Option.Create("Enhanced Video Renderer", "EVR64"));
            lavPlayerOption.Value.VideoRendererOptions.Add(Option.Create("Video Mixing Renderer 9", "VMR9"));
            // The selected renderer is stored as an option value string, not a label, so it must
            // match one of the values added above.
            lavPlayerOption.Value.VideoRenderer = "VMR9";

            lavPlayerOption.Value.HardwareDecoderOptions.Clear();
            lavPlayerOption.Value.HardwareDecoderOptions.Add(Option.Create("None", "HWAccel_None"));
            lavPlayerOption.Value.HardwareDecoderOptions.Add(Option.Create("Auto-detect", "auto"));
            lavPlayerOption.Value.HardwareDecoderOptions.Add(Option.Create("Intel QuickSync Video", "HWAccel_QuickSync"));
            lavPlayerOption.Value.HardwareDecoderOptions.Add(Option.Create("Nvidia CUDA", "HWAccel_CUDA"));
            // The default is the "None" entry, so hardware decoding stays off.
            lavPlayerOption.Value.HardwareDecoder = "HWAccel_None";

            var avOptionArray = new[] { lavPlayerOption };
            // SetItems replaces the offered choices with the single LAV entry, and that entry's
            // value is made current, so the current selection always appears in the list.
            AudiovisualSettings.PlayerSettingsOptions.SetItems(avOptionArray.AsReadOnlyArray());
            AudiovisualSettings.PlayerSettings = lavPlayerOption.Value;
        }


        protected void SetAvEncoderSettingDefaults()
        {
            var ffmpegEncoderOption = new Option<AudiovisualEncoderSettings>("FFmpeg 6.0 (default)",
                new FFmpegEncoderSettings());

            ffmpegEncoderOption.Value.HardwareDeviceOptions.Clear();
            // Device values are FFmpegDevices member names produced by ToString, stored next to
            // the plain string "auto".
            ffmpegEncoderOption.Value.HardwareDeviceOptions.Add(Option.Create("None", Media.FFmpegDevices.SoftwareOnly.ToString()));
            ffmpegEncoderOption.Value.HardwareDeviceOptions.Add(Option.Create("Auto-detect", "auto"));
            ffmpegEncoderOption.Value.HardwareDeviceOptions.Add(Option.Create("Media Foundation", Media.FFmpegDevices.MediaFoundation.ToString()));
            ffmpegEncoderOption.Value.HardwareDeviceOptions.Add(Option.Create("Intel QuickSync Video", Media.FFmpegDevices.DefaultIntel.ToString()));
            ffmpegEncoderOption.Value.HardwareDeviceOptions.Add(Option.Create("Nvidia NVENC", Media.FFmpegDevices.DefaultNvidia.ToString()));
            // The encoder defaults to auto-detect, unlike the player's decoder, which defaults to
            // "None".
            ffmpegEncoderOption.Value.HardwareDevice = "auto";

            AudiovisualSettings.EncoderSettingsOptions.SetItems(new[] { ffmpegEncoderOption }.AsReadOnlyArray());
            AudiovisualSettings.EncoderSettings = ffmpegEncoderOption.Value;
        }

        protected void SetProbeSettingDefaults()
        {
            // The probe default adds no extra options. It only sets the single offered probe and
            // makes it current.
            var ffprobeOption = new Option<AudiovisualProbeSettings>("FFprobe 6.0 (default)",
                new FFprobeSettings());
            
            AudiovisualSettings.ProbeSettingsOptions.SetItems(new[] { ffprobeOption }.AsReadOnlyArray());
            AudiovisualSettings.ProbeSettings = ffprobeOption.Value;            
        }


        public override AppSettings CloneEmpty()
        {
            // The new instance shares Serializer and OblaRoContext but gets no values copied from
            // this one, and this class's constructor sets nothing itself.
            return new WindowsAppSettings(Serializer, OblaRoContext);
        }
    }
}
