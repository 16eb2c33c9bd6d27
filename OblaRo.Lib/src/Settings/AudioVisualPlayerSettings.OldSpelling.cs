/*
 * Abstract base for player settings that keeps the chosen hardware decoders, video renderer and
 * audio renderer, each next to its own list of offered options. SetDefaults fills every option
 * list with a single default entry and selects it. CopyTo passes the option lists and the current
 * choices to another instance. Only the two renderer names are registered for serialization here,
 * and every setter goes through Notifier so listeners hear of changes.
 */
using System.Threading;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Settings
{
    public abstract class AudioVisualPlayerSettings : SettingsBase<AudioVisualPlayerSettings>
    {
        IReadOnlyArray<string> _hardwareDecoders;
        string _videoRenderer;
        string _audioRenderer;

        public abstract bool Validate();

        public override void SetDefaults()
        {
            var hardwareDecoders = new[]
            {
                Option.Create("Default", "default")
            }.AsReadOnlyArray();
            HardwareDecoderOptions.SetItems(hardwareDecoders, CancellationToken.None);
            // Decoders are chosen as a list, so the values of all offered decoder options are
            // selected; with one default entry that is just its value.
            HardwareDecoders = hardwareDecoders.SelectToReadOnly(d => d.Value);

            var videoRenderers = new[]
            {
                Option.Create("Default", "default")
            }.AsReadOnlyArray();
            VideoRendererOptions.SetItems(videoRenderers, CancellationToken.None);
            // A renderer is a single value, so the value of the first and only option becomes the
            // choice.
            VideoRenderer = videoRenderers[0].Value;

            var audioRenderers = new[]
            {
                Option.Create("Default", "default")
            }.AsReadOnlyArray();
            AudioRendererOptions.SetItems(audioRenderers, CancellationToken.None);
            AudioRenderer = audioRenderers[0].Value;
        }

        /// <summary>
        /// Option lists and choices are both copied whatever deepCopy is; the decoder array
        /// reference is assigned, so both instances then point at the same array.
        /// </summary>
        public override void CopyTo(AudioVisualPlayerSettings destination, bool deepCopy = false)
        {
            destination.HardwareDecoderOptions.SetItems(HardwareDecoderOptions.ReadOnly, CancellationToken.None);
            destination.VideoRendererOptions.SetItems(VideoRendererOptions.ReadOnly, CancellationToken.None);
            destination.AudioRendererOptions.SetItems(AudioRendererOptions.ReadOnly, CancellationToken.None);

            destination.HardwareDecoders = HardwareDecoders;
            destination.VideoRenderer = VideoRenderer;
            destination.AudioRenderer = AudioRenderer;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            // Only VideoRenderer and AudioRenderer are added as fields; HardwareDecoders and the
            // option lists are not added here.
            fields.ForType<AudioVisualPlayerSettings>()
                .Add(nameof(VideoRenderer), r => r.VideoRenderer, (r, v) => r.VideoRenderer = v, null)
                .Add(nameof(AudioRenderer), r => r.AudioRenderer, (r, v) => r.AudioRenderer = v, null);
        }

        /// <summary>
        /// Each of these three setters stores its value through Notifier.SetProperty, which raises
        /// the change notice for the property.
        /// </summary>
        public IReadOnlyArray<string> HardwareDecoders
        {
            get => _hardwareDecoders;
            set => Notifier.SetProperty(ref _hardwareDecoders, value);
        }

        public string VideoRenderer
        {
            get => _videoRenderer;
            set => Notifier.SetProperty(ref _videoRenderer, value);
        }

        public string AudioRenderer
        {
            get => _audioRenderer;
            set => Notifier.SetProperty(ref _audioRenderer, value);
        }

        public Options<string> HardwareDecoderOptions { get; } = new Options<string>();
        public Options<string> VideoRendererOptions { get; } = new Options<string>();
        public Options<string> AudioRendererOptions { get; } = new Options<string>();
    }
}
