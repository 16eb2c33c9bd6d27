/*
 * Application settings registered as IAppSettings, with a new instance for each dependency.
 * SetDefaults lets the base class set its defaults first, then fills the player, encoder and probe
 * settings. Each of these gets a list holding one default option, and that option's settings
 * object becomes the current selection. CloneEmpty builds a fresh instance that shares the
 * serializer and context.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;

namespace OblaRo.Settings;

/// <summary>
/// OblaRo application settings with Windows media defaults.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.DependencyInstance, typeof(IAppSettings))]
public class WindowsAppSettings
	: AppSettings
{
	public WindowsAppSettings
	(
		ISettingsSerializer serializer,
		IOblaRoContext oblaRoContext
	) : base
	(
		serializer,
		oblaRoContext
	)
	{
	}

	public override void SetDefaults()
	{
		// This runs before the three audiovisual steps, so the values those steps assign are what
		// remain for player, encoder and probe settings.
		base.SetDefaults();
		SetAvPlaybackSettingDefaults();
		SetAvEncoderSettingDefaults();
		SetProbeSettingDefaults();
	}

	protected void SetAvPlaybackSettingDefaults()
	{
		var lav = new LavPlayerSettings();
		// The option wraps the same lav instance, so the list edits below are visible through
		// lavDefault.Value.
		var lavDefault = new Option<AudiovisualPlayerSettings>("LAV Filters (default)", lav);
		// Clearing before adding leaves exactly the listed entries, whatever the settings
		// constructor put there.
		lav.VideoRendererOptions.Clear();
		lav.VideoRendererOptions.Add(Option.Create("Enhanced Video Renderer", "EVR64"));
		lav.VideoRendererOptions.Add(Option.Create("Video Mixing Renderer 9", "VMR9"));
		// The selected value matches the Value of one option above, here the VMR9 entry.
		lav.VideoRenderer = "VMR9";
		lav.HardwareDecoderOptions.Clear();
		lav.HardwareDecoderOptions.Add(Option.Create("None", "HWAccel_None"));
		lav.HardwareDecoderOptions.Add(Option.Create("Intel QuickSync Video decoder", "HWAccel_QuickSync"));
		lav.HardwareDecoderOptions.Add(Option.Create("Nvidia CUDA decoder", "HWAccel_CUDA"));
		lav.HardwareDecoder = "HWAccel_None";
		var settings = new Option<AudiovisualPlayerSettings>[]
		{
			lavDefault
		};

		// The list holds a single option, and the next line selects that same settings object, so
		// the selection is an item of the list.
		Audiovisuals.PlayerSettingsOptions.SetItems(settings.AsReadOnlyArray());
		Audiovisuals.PlayerSettings = lavDefault.Value;
	}

	protected void SetAvEncoderSettingDefaults()
	{
		var ffmpeg = new FFmpegEncoderSettings();
		var ffmpegDefault = new Option<AudiovisualEncoderSettings>("FFmpeg 6 (default)", ffmpeg);
		ffmpeg.HardwareDeviceOptions.Clear();
		// Device option values are the enum names produced by ToString, apart from the literal
		// "auto" entry, which is also the selected default.
		ffmpeg.HardwareDeviceOptions.Add(Option.Create("None", FFmpegDevices.SoftwareOnly.ToString()));

		ffmpeg.HardwareDeviceOptions.Add(Option.Create("Auto-detect encoder", "auto"));
		ffmpeg.HardwareDeviceOptions.Add(Option.Create("Media Foundation encoder", FFmpegDevices.MediaFoundation.ToString()));
		ffmpeg.HardwareDeviceOptions.Add(Option.Create("Intel QuickSync Video encoder", FFmpegDevices.DefaultIntel.ToString()));
		ffmpeg.HardwareDeviceOptions.Add(Option.Create("Nvidia NVENC encoder", FFmpegDevices.DefaultNvidia.ToString()));
		ffmpeg.HardwareDevice = "auto";
		var settings = new Option<AudiovisualEncoderSettings>[]
		{
			ffmpegDefault,
		};

		Audiovisuals.EncoderSettingsOptions.SetItems(settings.AsReadOnlyArray());
		Audiovisuals.EncoderSettings = ffmpegDefault.Value;
	}

	protected void SetProbeSettingDefaults()
	{
		var ffprobe = new FFprobeSettings();
		var ffprobeDefault = new Option<AudiovisualProbeSettings>("FFprobe 6 (default)", ffprobe);
		var settings = new Option<AudiovisualProbeSettings>[]
		{
			ffprobeDefault
		};

		Audiovisuals.ProbeSettingsOptions.SetItems(settings.AsReadOnlyArray());
		Audiovisuals.ProbeSettings = ffprobeDefault.Value;
	}

	/// <summary>
	/// Only the dependencies carry over; no setting values are copied into the new instance.
	/// </summary>
	public override AppSettings CloneEmpty()
	{ return new WindowsAppSettings(Serializer, OblaRoContext); }
}
