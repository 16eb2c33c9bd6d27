/*
 * Provides the editable Audio & Video preferences pane. Reload copies the application's
 * AudioVisualSettings into option lists and selection properties, Validate checks the three
 * selected engines and publishes one flag per engine, and SaveChanges writes the selections back
 * into that same settings object. Selecting a playback engine rebuilds the hardware decoder and
 * video renderer lists from that engine's own options, so an engine has to be selected before any
 * renderer can be. The defaults built in the constructor are used only to choose a fallback engine
 * when the saved engine type has no matching option.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// A view model that represents the Audio &amp; Visual preferences items.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAudioVisualPreferencesViewModel))]
    public sealed class AudioVisualPreferencesViewModel : PreferencesPaneViewModelBase, IAudioVisualPreferencesViewModel
    {
        /// <summary>
        /// A settings object with SetDefaults applied, built once; Reload reads only the runtime
        /// types of its three engine settings when choosing a fallback selection.
        /// </summary>
        private readonly AudioVisualSettings _defaultSettings;
        private Option<AudioVisualPlayerSettings> _selectedPlaybackEngine;
        private Option<AudioVisualEncoderSettings> _selectedTranscodeEngine;
        private Option<AudioVisualProbeSettings> _selectedProbe;
        private Option<string> _selectedVideoRenderer;
        private Option<string> _selectedAudioOutput;
        private bool _isTranscodeSettingsValid;
        private bool _isPlaybackSettingsValid;
        private bool _isProbeSettingsValid;
        private float _cueStep;
        private bool _resumePlaybackAfterCueStep;
        private bool _extendedPlaybackSupport;
        
        /// <summary>
        /// Initializes a new instance ot the <see cref="AudioVisualPreferencesViewModel"/> class.
        /// </summary>
        /// <param name="systemInfo">The system info.</param>
        /// <param name="viewModelContext">The view model context.</param>
        public AudioVisualPreferencesViewModel(ISystemInfo systemInfo, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            this.SystemInfo = systemInfo;

            this._defaultSettings = new AudioVisualSettings();
            this._defaultSettings.SetDefaults();

            this.DisplayName = "Audio & Video";

            this.SetViewSynchronizationEnabled(this.AudioOutputs, true);
            this.SetViewSynchronizationEnabled(this.HardwareDecoders, true);
            this.SetViewSynchronizationEnabled(this.VideoRenderers, true);

            this.SetViewSynchronizationEnabled(this.PlaybackEngines, true);
            this.SetViewSynchronizationEnabled(this.TranscodeEngines, true);
            this.SetViewSynchronizationEnabled(this.Probes, true);
        }

        /// <summary>
        /// Gets the playback engines.
        /// </summary>
        public ObservableList<Option<AudioVisualPlayerSettings>> PlaybackEngines { get; } = new ObservableList<Option<AudioVisualPlayerSettings>>();
        /// <summary>
        /// Gets the transcode engines.
        /// </summary>
        public ObservableList<Option<AudioVisualEncoderSettings>> TranscodeEngines { get; } = new ObservableList<Option<AudioVisualEncoderSettings>>();
        /// <summary>
        /// Gets the probes.
        /// </summary>
        public ObservableList<Option<AudioVisualProbeSettings>> Probes { get; } = new ObservableList<Option<AudioVisualProbeSettings>>();

        /// <summary>
        /// Gets the audio outputs.
        /// </summary>
        public Options<string> AudioOutputs { get; } = new Options<string>();
        /// <summary>
        /// Gets the hardware decoders.
        /// </summary>
        public Options<string> HardwareDecoders { get; } = new Options<string>();
        /// <summary>
        /// Gets the video renderers.
        /// </summary>
        public Options<string> VideoRenderers { get; } = new Options<string>();

        /// <summary>
        /// Gets the system information.
        /// </summary>
        private ISystemInfo SystemInfo { get; }

        /// <summary>
        /// Gets and sets a value that indicates the playback engine.
        /// </summary>
        public Option<AudioVisualPlayerSettings> SelectedPlaybackEngine
        {
            get => this._selectedPlaybackEngine;
            set
            {
                // When SetProperty reports no change, the decoder and renderer lists and the
                // renderer selection are left untouched.
                if (!this.Notifier.SetProperty(ref this._selectedPlaybackEngine, value, out _, true))
                {
                    return;
                }

                // The renderer selection is cleared first, so it never points into the previous
                // engine's renderer list while that list is being replaced.
                this.SelectedVideoRenderer = null;

                if (value != null)
                {
                    // A decoder option starts selected when the engine's HardwareDecoders already
                    // contain its value, and SaveChanges later reads those IsSelected flags back;
                    // for example, options A, B and C with HardwareDecoders holding only B leave
                    // just B selected.
                    var hardwareDecoders = value.Value.HardwareDecoderOptions.ReadOnly.SelectToReadOnly(o => Option.Create(o.Name, o.Value, value.Value.HardwareDecoders.Contains(o.Value)));
                    this.HardwareDecoders.SetItems(hardwareDecoders);

                    var videoRenderers = value.Value.VideoRendererOptions.ReadOnly.SelectToReadOnly(o => Option.Create(o.Name, o.Value));
                    this.VideoRenderers.SetItems(videoRenderers);

                    // The renderer whose value equals the engine's saved VideoRenderer is chosen,
                    // otherwise the first listed renderer, and null when the engine offers no
                    // renderer options.
                    this.SelectedVideoRenderer = videoRenderers.FirstOrDefault(v => value.Value.VideoRenderer == v.Value) ?? videoRenderers.FirstOrDefault();
                }
                else
                {
                    // With no engine selected, both lists are emptied so no stale decoder or
                    // renderer from an earlier engine remains.
                    this.HardwareDecoders.Clear();
                    this.VideoRenderers.Clear();
                }

                // The change notification for the engine is raised only after the lists and the
                // renderer selection have been rebuilt.
                this.OnPropertyChanged(nameof(this.SelectedPlaybackEngine));
            }
        }
        /// <summary>
        /// Gets and sets a value that indicates the transcode engine.
        /// </summary>
        public Option<AudioVisualEncoderSettings> SelectedTranscodeEngine
        {
            get => this._selectedTranscodeEngine;
            set
            {
                // As with the playback engine, an unchanged value returns before the explicit
                // notification below.
                if (!this.Notifier.SetProperty(ref this._selectedTranscodeEngine, value, out _, true))
                {
                    return;
                }

                this.OnPropertyChanged(nameof(this.SelectedTranscodeEngine));
            }
        }
        /// <summary>
        /// Gets and sets a value that indicates the probe.
        /// </summary>
        public Option<AudioVisualProbeSettings> SelectedProbe
        {
            get => this._selectedProbe;
            set
            {
                if (!this.Notifier.SetProperty(ref this._selectedProbe, value, out _, true))
                {
                    return;
                }

                this.OnPropertyChanged(nameof(this.SelectedProbe));
            }
        }
        /// <summary>
        /// Gets and sets a value that indicates the audio output.
        /// </summary>
        public Option<string> SelectedAudioOutput
        {
            get => this._selectedAudioOutput;
            set => this.Notifier.SetProperty(ref this._selectedAudioOutput, value);
        }
        /// <summary>
        /// Gets and sets a value that indicates the video renderer.
        /// </summary>
        public Option<string> SelectedVideoRenderer
        {
            get => this._selectedVideoRenderer;
            set => this.Notifier.SetProperty(ref this._selectedVideoRenderer, value);
        }

        /// <summary>
        /// Gets and sets a value indicating if the current playback engine settings are valid.
        /// </summary>
        public bool IsPlaybackSettingsValid
        {
            get => this._isPlaybackSettingsValid;
            set => this.Notifier.SetProperty(ref this._isPlaybackSettingsValid, value);
        }
        /// <summary>
        /// Gets and sets a value indicating if the current encoder settings are valid.
        /// </summary>
        public bool IsTranscodeSettingsValid
        {
            get => this._isTranscodeSettingsValid;
            set => this.Notifier.SetProperty(ref this._isTranscodeSettingsValid, value);
        }
        /// <summary>
        /// Gets and sets a value indicating if the current probe settings are valid.
        /// </summary>
        public bool IsProbeSettingsValid
        {
            get => this._isProbeSettingsValid;
            set => this.Notifier.SetProperty(ref this._isProbeSettingsValid, value);
        }

        /// <summary>
        /// Gets and sets a value indicating cue step timespan.
        /// </summary>
        public float CueStep
        {
            get => this._cueStep;
            set => this.Notifier.SetProperty(ref this._cueStep, value);
        }
        /// <summary>
        /// Gets and sets a value indicating if playback automatically resumes after a cue step.
        /// </summary>
        public bool ResumePlaybackAfterCueStep
        {
            get => this._resumePlaybackAfterCueStep;
            set => this.Notifier.SetProperty(ref this._resumePlaybackAfterCueStep, value);
        }
        /// <summary>
        /// Gets and sets a value indicating if OblaRo will attempt to use extended playback support.
        /// </summary>
        public bool ExtendedPlaybackSupport
        {
            get => this._extendedPlaybackSupport;
            set => this.Notifier.SetProperty(ref this._extendedPlaybackSupport, value);
        }

        /// <inheritdoc />
        public override void Reload()
        {
            var audioVisualSettings = this.OblaRoContext.AppSettings.AudioVisualSettings;

            // The stored TimeSpan is edited as a float number of seconds; for example, 1.5 seconds
            // becomes 1.5f, and SaveChanges turns it back with TimeSpan.FromSeconds.
            this.CueStep = (float)audioVisualSettings.CueStep.TotalSeconds;
            this.ResumePlaybackAfterCueStep = audioVisualSettings.ResumePlaybackAfterCueStep;
            // Extended playback counts as on for any saved player settings that are not
            // NativePlayerSettings, including null, because a null reference never matches the
            // type test.
            this.ExtendedPlaybackSupport = !(audioVisualSettings.PlayerSettings is NativePlayerSettings);
            // Selections are cleared before the lists are emptied, so no selection refers to a
            // removed item, and clearing the playback engine also empties the decoder and renderer
            // lists.
            this.SelectedPlaybackEngine = null;
            this.SelectedTranscodeEngine = null;
            this.SelectedProbe = null;

            this.PlaybackEngines.Clear();
            this.TranscodeEngines.Clear();
            this.Probes.Clear();

            // A "Default" entry is placed ahead of the system's outputs, and each system output
            // uses its Id as its value, which is what SaveChanges writes as AudioRenderer.
            var audioOutputs = SystemInfo.AudioOutputs.Select(o => Option.Create(o.DisplayName, o.Id)).Prepend(Option.Create("Default", (Action<string>)null, null)).ToReadOnly();
            AudioOutputs.SetItems(audioOutputs);
            // The saved audio output is selected again; when it is not listed, the first entry is.
            SelectedAudioOutput = audioOutputs.FirstOrDefault(o => o.Value == audioVisualSettings.PlayerSettings?.AudioRenderer) ?? audioOutputs.FirstOrDefault();

            // Each option wraps the result of Clone(true) rather than the option's own Value, so
            // edits made in this pane act on these objects rather than on the
            // PlayerSettingsOptions entries.
            var playbackEngines = audioVisualSettings.PlayerSettingsOptions.Select(o => new Option<AudioVisualPlayerSettings>(o.Name, o.Value.Clone(true))).ToReadOnly();
            this.PlaybackEngines.SetItems(playbackEngines);

            // The saved engine is matched by runtime type, not by reference: saved settings of a
            // given type select the option whose value has that same type.
            var playbackEngine = playbackEngines.FirstOrDefault(o => o.Value?.GetType() == audioVisualSettings.PlayerSettings?.GetType());
            if (playbackEngine != null)
            {
                // The saved settings are copied onto the matching option, so the pane opens with
                // the stored values rather than that option's initial ones.
                audioVisualSettings.PlayerSettings.CopyTo(playbackEngine.Value, true);
            }
            else
            {
                // Fallback order: the option whose type matches the default engine, then the first
                // option, then null if there are no options.
                playbackEngine = playbackEngines.FirstOrDefault(o => o.Value?.GetType() == this._defaultSettings.PlayerSettings?.GetType()) ?? playbackEngines.FirstOrDefault();
            }
            // The engine is assigned only after the list is filled; the setter then rebuilds the
            // decoder and renderer lists from the chosen engine.
            this.SelectedPlaybackEngine = playbackEngine;

            // Encoders follow the same clone, type match, copy and fallback steps as the playback
            // engines.
            var transcodeEngines = audioVisualSettings.EncoderSettingsOptions.Select(o => new Option<AudioVisualEncoderSettings>(o.Name, o.Value.Clone(true))).ToReadOnly();
            this.TranscodeEngines.SetItems(transcodeEngines);

            var transcodeEngine = transcodeEngines.FirstOrDefault(o => o.Value?.GetType() == audioVisualSettings.EncoderSettings?.GetType());
            if (transcodeEngine != null)
            {
                audioVisualSettings.EncoderSettings.CopyTo(transcodeEngine.Value, true);
            }
            else
            {
                transcodeEngine = transcodeEngines.FirstOrDefault(o => o.Value?.GetType() == this._defaultSettings.EncoderSettings?.GetType()) ?? transcodeEngines.FirstOrDefault();
            }
            this.SelectedTranscodeEngine = transcodeEngine;

            // Probes follow the same clone, type match, copy and fallback steps as the playback
            // engines.
            var probes = audioVisualSettings.ProbeSettingsOptions.Select(o => new Option<AudioVisualProbeSettings>(o.Name, o.Value.Clone(true))).ToReadOnly();
            this.Probes.SetItems(probes);

            var probe = probes.FirstOrDefault(o => o.Value?.GetType() == audioVisualSettings.ProbeSettings?.GetType());
            if (probe != null)
            {
                audioVisualSettings.ProbeSettings.CopyTo(probe.Value, true);
            }
            else
            {
                probe = probes.FirstOrDefault(o => o.Value?.GetType() == this._defaultSettings.ProbeSettings?.GetType()) ?? probes.FirstOrDefault();
            }
            this.SelectedProbe = probe;
        }
        /// <inheritdoc />
        public override bool Validate()
        {
            // Each flag starts false, so a missing selection or a null value counts as invalid.
            var isPlaybackEngineValid = false;
            var isTranscodeEngineValid = false;
            var isProbeValid = false;

            if (this.SelectedPlaybackEngine?.Value?.Validate() == true)
            {
                isPlaybackEngineValid = true;
            }
            // Encoder and probe validation is given the file manager, while playback validation
            // takes no argument.
            if (this.SelectedTranscodeEngine?.Value?.Validate(this.OblaRoContext.FileManager) == true)
            {
                isTranscodeEngineValid = true;
            }
            if (this.SelectedProbe?.Value?.Validate(this.OblaRoContext.FileManager) == true)
            {
                isProbeValid = true;
            }

            // All three flags are published even when an earlier check failed, so the view can
            // mark every failing section at the same time.
            this.IsPlaybackSettingsValid = isPlaybackEngineValid;
            this.IsTranscodeSettingsValid = isTranscodeEngineValid;
            this.IsProbeSettingsValid = isProbeValid;

            // Returns true only when all three engines pass.
            return isPlaybackEngineValid && isTranscodeEngineValid && isProbeValid;
        }
        /// <inheritdoc />
        public override Task SaveChanges()
        {
            var audioVisualSettings = this.OblaRoContext.AppSettings.AudioVisualSettings;

            // For example, a CueStep of 0.5 is saved as a TimeSpan of 500 milliseconds.
            audioVisualSettings.CueStep = TimeSpan.FromSeconds(this.CueStep);
            audioVisualSettings.ResumePlaybackAfterCueStep = this.ResumePlaybackAfterCueStep;

            // Decoder, renderer and audio output choices are written back only when extended
            // playback is on; otherwise a new native player setting replaces the selection.
            if (this.ExtendedPlaybackSupport)
            {
                var playbackSettings = this.SelectedPlaybackEngine?.Value;
                if (playbackSettings != null)
                {
                    // Keeps the values of the decoders still marked selected, in list order, as a
                    // read-only array.
                    var activeHardwareDecoders = this.HardwareDecoders.Where(d => d.IsSelected).SelectToArray(d => d.Value).AsReadOnlyArray();
                    playbackSettings.HardwareDecoders = activeHardwareDecoders;
                    playbackSettings.VideoRenderer = this.SelectedVideoRenderer?.Value;
                    playbackSettings.AudioRenderer = this.SelectedAudioOutput?.Value;
                }

                // With extended playback on but no engine selected, PlayerSettings is set to null
                // here.
                audioVisualSettings.PlayerSettings = playbackSettings;
            }
            else
            {
                // The selected engine, decoders, renderer and audio output are not written in this
                // branch.
                audioVisualSettings.PlayerSettings = new NativePlayerSettings();
            }

            // A missing encoder or probe selection writes null into the settings.
            audioVisualSettings.EncoderSettings = this.SelectedTranscodeEngine?.Value;
            audioVisualSettings.ProbeSettings = this.SelectedProbe?.Value;

            // All changes are made synchronously, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
