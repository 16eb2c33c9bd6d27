/*
 * Holds encoder settings for a transcode engine: a selected hardware device with its list of
 * choices, and encoding parameters with a list of named parameter sets. The native variant always
 * passes validation, and its empty SetDefaults leaves the device list and the selection unset.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Settings
{
	public class NativeTranscodeEngineSettings : AudiovisualEncoderSettings
	{
		public override bool Validate(IFileManager fileManager)
			=> true;

		public override AudiovisualEncoderSettings CloneEmpty()
			=> new NativeTranscodeEngineSettings();
		
		public override void SetDefaults()
		{ }
	}

	public abstract class AudiovisualEncoderSettings : SettingsBase<AudiovisualEncoderSettings>
	{
		private string _hardwareDevice;
							
		public string HardwareDevice
		{
			get => _hardwareDevice;
			set => this.Notifier.SetProperty(ref _hardwareDevice, value);
		}
		
		public Options<string> HardwareDeviceOptions { get; } = new();
		public AudiovisualEncodingParameters EncodingParameters { get; } = new();
		public Options<AudiovisualEncodingParameters> EncodingParameterOptions { get; } = new();

		protected AudiovisualEncoderSettings()
		{ }

		public abstract bool Validate(IFileManager fileManager);

		public override void SetDefaults()
		{
			IReadOnlyArray<Option<string>> hardwareDeviceOptions = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				Option.Create("Default", "default")
			});

			HardwareDeviceOptions.SetItems(hardwareDeviceOptions);
			// Takes the first option's value, or null when the list is empty; with the list built
			// above, that is its single entry.
			HardwareDevice = HardwareDeviceOptions.FirstOrDefault()?.Value;
		}

		public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
		{
			// A deep copy rebuilds each option from its name and value, while a shallow copy hands
			// over this list's read-only view; the device list is always passed as a read-only
			// view.
			IReadOnlyArray<Option<AudiovisualEncodingParameters>> encodingParameterOptions = deepCopy
				? EncodingParameterOptions.GetOptions().SelectToReadOnly(o => Option.Create(o.Name, o.Value))
				: EncodingParameterOptions.ReadOnly;
				
			destination.EncodingParameterOptions.SetItems(encodingParameterOptions);
			destination.HardwareDeviceOptions.SetItems(HardwareDeviceOptions.ReadOnly);
			destination.HardwareDevice = HardwareDevice;
			// Parameters are copied into the destination's existing object, so the destination
			// keeps its own instance.
			EncodingParameters.CopyTo(destination.EncodingParameters);
		}
	}
}
