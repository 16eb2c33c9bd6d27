/*
 * Holds a player's selected hardware decoder, video renderer and audio renderer, each with a list
 * of allowed values, and registers the three selections for serialization. The native variant
 * applies none of the base defaults.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Settings
{
	public class NativePlayerSettings : AudiovisualPlayerSettings
	{
		public NativePlayerSettings()
		{
			// Calls the sealed, empty override below, so construction leaves the three selections
			// null and their option lists unset.
			SetDefaults();
		}

		public override AudiovisualPlayerSettings CloneEmpty()
			=> new NativePlayerSettings();

		public sealed override void SetDefaults()
		{ }
	}

	public abstract class AudiovisualPlayerSettings : SettingsBase<AudiovisualPlayerSettings>
	{
		private string _hardwareDecoder;
		private string _videoRenderer;
		private string _audioRenderer;
		
		public string HardwareDecoder
		{
			get => _hardwareDecoder;
			set => this.Notifier.SetProperty(ref _hardwareDecoder, value);
		}
		
		public string VideoRenderer
		{
			get => _videoRenderer;
			set => this.Notifier.SetProperty(ref _videoRenderer, value);
		}
		
		public string AudioRenderer
		{
			get => _audioRenderer;
			set => this.Notifier.SetProperty(ref _audioRenderer, value);
		}
		
		public Options<string> HardwareDecoderOptions { get; } = new();
		public Options<string> VideoRendererOptions { get; } = new();
		public Options<string> AudioRendererOptions { get; } = new();

		protected AudiovisualPlayerSettings()
		{ }
		
		public override void SetDefaults()
		{	
			IReadOnlyArray<Option<string>> hardwareDecoderOptions = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				Option.Create("Default", "default")
			});

			HardwareDecoderOptions.SetItems(hardwareDecoderOptions);
			// Each selection is taken from index 0 of the array that was just installed, so after
			// defaults every selection matches the only entry in its list.
			HardwareDecoder = hardwareDecoderOptions[0].Value;

			IReadOnlyArray<Option<string>> videoRendererOptions = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				Option.Create("Default", "default")
			});
			
			VideoRendererOptions.SetItems(videoRendererOptions);
			VideoRenderer = videoRendererOptions[0].Value;
			
			IReadOnlyArray<Option<string>> audioRendererOptions = ReadOnlyArray.AsReadOnlyArray(new[]
			{
				Option.Create("Default", "default")
			});
			
			AudioRendererOptions.SetItems(audioRendererOptions);
			AudioRenderer = audioRendererOptions[0].Value;
		}
		
		public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
		{
			// Option lists are passed as read-only views before the selected values are assigned;
			// deepCopy has no effect in this method.
			destination.HardwareDecoderOptions.SetItems(HardwareDecoderOptions.ReadOnly);
			destination.VideoRendererOptions.SetItems(VideoRendererOptions.ReadOnly);
			destination.AudioRendererOptions.SetItems(AudioRendererOptions.ReadOnly);
			destination.HardwareDecoder = HardwareDecoder;
			destination.VideoRenderer = VideoRenderer;
			destination.AudioRenderer = AudioRenderer;
		}

		/// <summary>
		/// The decoder and the two renderers are serialized by these fields; data without one of
		/// them keeps the current value.
		/// </summary>
		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			
			// Entries are registered for AudiovisualPlayerSettings, so every subclass is
			// serialized under these same three names.
			fields.ForType<AudiovisualPlayerSettings>()
				.Add(nameof(HardwareDecoder), r => r.HardwareDecoder, (r, v) => r.HardwareDecoder = v)
				.Add(nameof(VideoRenderer), r => r.VideoRenderer, (r, v) => r.VideoRenderer = v)
				.Add(nameof(AudioRenderer), r => r.AudioRenderer, (r, v) => r.AudioRenderer = v);
		}
	}
}
