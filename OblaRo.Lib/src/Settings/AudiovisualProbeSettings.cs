
/*
 * Defines an abstract base for probe settings and a file-extension variant that has nothing to set
 * by default.
 */
namespace OblaRo.Settings
{
	public class FileExtensionAudiovisualProbeSettings : AudiovisualProbeSettings
	{
		public override AudiovisualProbeSettings CloneEmpty()
			=> new FileExtensionAudiovisualProbeSettings();

		public override void SetDefaults()
		{ }
	}
	
	public abstract class AudiovisualProbeSettings : SettingsBase<AudiovisualProbeSettings>
	{ }
}
