/*
 * Builds the macOS default audiovisual settings. After the base defaults, it fills the player,
 * encoder and probe choice lists with one option each and makes that option's value the current
 * selection. It is registered as a shared IAppSettings service.
 */
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Settings;

[OblaRo.ServiceRegistration(ServiceInstanceScope.Shared, typeof(IAppSettings))]
public class MacAppSettings : AppSettings
{
    public MacAppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext) : base(serializer, oblaRoContext)
    {
    }

    public override void SetDefaults()
    {
        // Base defaults run first, so the audiovisual assignments below are applied after them.
        base.SetDefaults();
        SetAvPlaybackSettingDefaults();
        SetAvEncoderSettingDefaults();
        SetProbeSettingDefaults();
    }

    protected void SetAvPlaybackSettingDefaults()
    {
        Option<AudiovisualPlayerSettings> vlcOption = new Option<AudiovisualPlayerSettings>("LibVLC (default)", new VlcPlayerSettings(), null, null);

        // The renderer choices become a single "Default" entry whose value is null. Setting
        // VideoRenderer to null keeps the selection matching that entry.
        vlcOption.Value.VideoRendererOptions.Clear();
        vlcOption.Value.VideoRendererOptions.Add(Option.Create<string>("Default", null, null));
        vlcOption.Value.VideoRenderer = null;

        vlcOption.Value.HardwareDecoderOptions.Clear();
        vlcOption.Value.HardwareDecoderOptions.Add(Option.Create<string>("Default", null, null));
        vlcOption.Value.HardwareDecoder = null;

        Option<AudiovisualPlayerSettings>[] options = new[] { vlcOption, };
        AudiovisualSettings.PlayerSettingsOptions.SetItems(options.AsReadOnlyArray());

        AudiovisualSettings.PlayerSettings = vlcOption.Value;
    }

    protected void SetAvEncoderSettingDefaults()
    {
        Option<AudiovisualEncoderSettings> ffmpegOption = new Option<AudiovisualEncoderSettings>("FFmpeg 6.1.1 (default)", new FFmpegEncoderSettings(), null, null);
        // The hardware device list is left empty, and the device is set to the string "auto".
        ffmpegOption.Value.HardwareDeviceOptions.Clear();
        ffmpegOption.Value.HardwareDevice = "auto";

        Option<AudiovisualEncoderSettings>[] options = new[] { ffmpegOption, };
        AudiovisualSettings.EncoderSettingsOptions.SetItems(options.AsReadOnlyArray());

        AudiovisualSettings.EncoderSettings = ffmpegOption.Value;
    }

    protected void SetProbeSettingDefaults()
    {
        Option<AudiovisualProbeSettings> ffprobeOption = new Option<AudiovisualProbeSettings>("FFprobe 6.1.1 (default)", new FFprobeSettings(), null, null);

        Option<AudiovisualProbeSettings>[] options = new[] { ffprobeOption, };
        AudiovisualSettings.ProbeSettingsOptions.SetItems(options.AsReadOnlyArray());

        AudiovisualSettings.ProbeSettings = ffprobeOption.Value;
    }

    /// <summary>
    /// Returns a new instance with the same serializer and context. No setting values are copied
    /// into it.
    /// </summary>
    public override AppSettings CloneEmpty() => new MacAppSettings(Serializer, OblaRoContext);
}
