/*
 * Saves and restores media player settings for several player kinds. The constructor always
 * records the video renderer, audio renderer and hardware decoder names, with their options as
 * name/value pairs. It also records the VLC fields when the source is VlcPlayerSettings, or the
 * LAV path when it is LavPlayerSettings. CopyTo applies the shared values first, then checks the
 * destination's runtime type and writes only the fields that kind of player has; values the DTO
 * lacks leave the destination as it was.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto
{
    [XmlType("AudioVisualPlayerSettings")]
    public class AudioVisualPlayerSettingsDto : CreateableDto<AudiovisualPlayerSettings>
    {
        public AudioVisualPlayerSettingsDto() : base("AudiovisualPlayerSettings")
        { }

        /// <summary>
        /// The two type checks are independent, so a source that is neither VLC nor LAV leaves
        /// every player-specific property null.
        /// </summary>
        public AudioVisualPlayerSettingsDto(AudiovisualPlayerSettings s) : base(s, "AudiovisualPlayerSettings")
        {
            if (s is VlcPlayerSettings vlc)
            {
                LibVlcPath = vlc.LibVlcPath;
                SkipH264LoopFilter = Dto.Create(vlc.SkipH264LoopFilter);
                DisableErrorResilience = Dto.Create(vlc.DisableErrorResilience);
                DisableDecoderBugWorkarounds = Dto.Create(vlc.DisableDecoderBugWorkarounds);
                // EnableFastDecoding on the VLC settings is stored in IsFastDecodingEnabled here
                // and mapped back the same way in CopyTo.
                IsFastDecodingEnabled = Dto.Create(vlc.EnableFastDecoding);
                UseSharedLibVlcInstance = Dto.Create(vlc.UseSharedLibVlcInstance);
                AdditionalArguments = vlc.AdditionalArguments;
            }

            if (s is LavPlayerSettings lav)
            {
                LavPath = lav.LavPath;
            }

            VideoRenderer = s.VideoRenderer;
            // GetOptions supplies the name/value pairs that are stored; CopyTo rebuilds them with
            // OptionDto.TryCreateEach and SetItems.
            VideoRendererOptions = s.VideoRendererOptions.GetOptions().SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
            AudioRenderer = s.AudioRenderer;
            AudioRendererOptions = s.AudioRendererOptions.GetOptions().SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
            HardwareDecoder = s.HardwareDecoder;
            HardwareDecoderOptions = s.HardwareDecoderOptions.GetOptions().SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
        }

        public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
        {
            // A null renderer or decoder name means none was stored, so the destination keeps its
            // current one.
            if (HardwareDecoder != null)
            {
                destination.HardwareDecoder = HardwareDecoder;
            }

            // Option lists are replaced only when TryCreateEach reports success; otherwise the
            // destination's existing options stay.
            if (OptionDto.TryCreateEach<string>(HardwareDecoderOptions, out var hwd))
            {
                destination.HardwareDecoderOptions.SetItems(hwd);
            }
            
            if (AudioRenderer != null)
            {
                destination.AudioRenderer = AudioRenderer;
            }
            
            if (OptionDto.TryCreateEach<string>(AudioRendererOptions, out var ars))
            {
                destination.AudioRendererOptions.SetItems(ars);
            }
            if (VideoRenderer != null)
            {
                destination.VideoRenderer = VideoRenderer;
            }

            if (OptionDto.TryCreateEach<string>(VideoRendererOptions, out var vrs))
            {
                destination.VideoRendererOptions.SetItems(vrs);
            }

            // Player-specific values are written only when the destination is that player type, so
            // a stored VLC path is ignored by a LAV destination.
            if (destination is LavPlayerSettings lav)
            {
                if (LavPath != null)
                {
                    lav.LavPath = LavPath;
                }
            }

            if (destination is VlcPlayerSettings vlc)
            {
                if (LibVlcPath != null)
                {
                    vlc.LibVlcPath = LibVlcPath;
                }

                // Each VLC flag is applied only when its ValueDto holds a value, so flags left out
                // of the file keep the destination's current values.
                if (SkipH264LoopFilter.TryGetValue(out var skipH264LoopFilter))
                {
                    vlc.SkipH264LoopFilter = skipH264LoopFilter;
                }

                if (DisableErrorResilience.TryGetValue(out var disableErrorResilience))
                {
                    vlc.DisableErrorResilience = disableErrorResilience;
                }

                if (DisableDecoderBugWorkarounds.TryGetValue(out var disableDecoderBugWorkarounds))
                {
                    vlc.DisableDecoderBugWorkarounds = disableDecoderBugWorkarounds;
                }

                if (IsFastDecodingEnabled.TryGetValue(out var enableFastDecoding))
                {
                    vlc.EnableFastDecoding = enableFastDecoding;
                }

                if (UseSharedLibVlcInstance.TryGetValue(out var useShared))
                {
                    vlc.UseSharedLibVlcInstance = useShared;
                }

                // AdditionalArguments is checked only for null, so an empty string from the file
                // replaces the existing arguments with an empty string.
                if (AdditionalArguments != null)
                {
                    vlc.AdditionalArguments = AdditionalArguments;
                }
            }
        }

        /// <summary>
        /// Property names serve as XML element names; the XmlArray and XmlArrayItem attributes
        /// below rename the option arrays and their entries.
        /// </summary>
        public string LavPath { get; set; }
        public string LibVlcPath { get; set; }
        public ValueDto<bool> SkipH264LoopFilter { get; set; }
        public ValueDto<bool> DisableErrorResilience { get; set; }
        public ValueDto<bool> DisableDecoderBugWorkarounds { get; set; }
        public ValueDto<bool> UseSharedLibVlcInstance { get; set; }
        public string AdditionalArguments { get; set; }
        public string FFmpegPath { get; set; }
        public ValueDto<int> VideoBlockCache { get; set; }
        public ValueDto<int> AudioBlockCache { get; set; }
        public ValueDto<int> SampleBufferCount { get; set; }
        public ValueDto<int> SampleBufferDuration { get; set; }
        public ValueDto<bool> UseParallelizedDecoding { get; set; }
        public ValueDto<bool> UseParallelizedRendering { get; set; }
        public ValueDto<float> MaxResolution { get; set; }
        public ValueDto<bool> EnableAudioDiagnosticLogging { get; set; }
        public ValueDto<bool> IsFastDecodingEnabled { get; set; }
        public ValueDto<bool> IsAudioSyncEnabled { get; set; }
        public ValueDto<bool> IsLowDelayDecodingEnabled { get; set; }
        public string AudioOutput { get; set; }
        public string VideoRenderer { get; set; }
        public string AudioRenderer { get; set; }
        public string HardwareDecoder { get; set; }
        [XmlArray("HardwareDecoderOptions"), XmlArrayItem("HardwareDecoderOption")]
        public OptionDto<string>[] HardwareDecoderOptions { get; set; }
        [XmlArray("VideoRendererOptions"), XmlArrayItem("VideoRendererOption")]
        public OptionDto<string>[] VideoRendererOptions { get; set; }
        [XmlArray("AudioRendererOptions"), XmlArrayItem("AudioRendererOption")]
        public OptionDto<string>[] AudioRendererOptions { get; set; }
    }
}
