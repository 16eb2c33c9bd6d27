/*
 * Holds the playback tuning values for audio and video: three step lengths for moving the
 * position, a cue step with a flag to resume afterwards, timer intervals for continuous seeking
 * and position refresh, lists of fast and slow rates in each direction, and the selected player,
 * encoder and probe settings with their lists of choices. SetDefaults fills every time value, flag
 * and rate list, and leaves the three engine settings as they are. CopyTo moves all of these, plus
 * the engine settings and option lists, onto another instance. Every setter routes the write
 * through Notifier.SetProperty.
 */
using System;

using OblaRo.Collections;

namespace OblaRo.Settings
{
    public class AudioVisualSettings: Settings<AudioVisualSettings>
    {
        #region Fields
        /// <summary>
        /// Three fixed step lengths of increasing size. SetDefaults gives them about 50 ms, 1 s and
        /// 5 s.
        /// </summary>
        private TimeSpan _stepSmall;
        private TimeSpan _stepMedium;
        private TimeSpan _stepLarge;
        /// <summary>
        /// The cue step defaults to 5 s. The flag that follows defaults to true.
        /// </summary>
        private TimeSpan _cueStep;
        private bool _resumePlaybackAfterCueStep;

        private TimeSpan _continuousSeekInterval;
        private TimeSpan _positionRefreshInterval;
        /// <summary>
        /// Each rate list is swapped as a whole through its setter. CopyTo hands the same list
        /// object to the destination instead of building a new one.
        /// </summary>
        private IReadOnlyArray<float> _fastForwardRates;
        private IReadOnlyArray<float> _fastReverseRates;
        private IReadOnlyArray<float> _slowForwardRates;
        private IReadOnlyArray<float> _slowReverseRates;

        /// <summary>
        /// Backing fields for the selected engine settings. SetDefaults never touches them, so they
        /// change only when assigned directly or copied in by CopyTo.
        /// </summary>
        private AudioVisualPlayerSettings _playbackEngineSettings;
        private AudioVisualEncoderSettings _transcodeEngineSettings;
        private AudioVisualProbeSettings _probeSettings;
        #endregion //Fields


        #region Methods
        /// <summary>
        /// Does no setup of its own; the default values are written only by SetDefaults.
        /// </summary>
        public AudioVisualSettings()
        {
        }


        public override void SetDefaults()
        {
            // Seek repeats every 30 ms, slightly slower than the 20 ms position refresh set
            // further down.
            ContinuousSeekInterval = TimeSpan.FromMilliseconds(30);
            // Fast forward offers five multipliers, from 2 up to 60.
            FastForwardRates = ReadOnlyArray.AsReadOnlyArray<float>(
                2,
                5,
                10,
                30,
                60);
            // Fast reverse has six entries. Unlike the forward list, it includes rate 1.
            FastReverseRates = ReadOnlyArray.AsReadOnlyArray<float>(
                1,
                2,
                5,
                10,
                30,
                60);
            // Both slow lists hold the same four fractions, all below 1.
            SlowForwardRates = ReadOnlyArray.AsReadOnlyArray<float>(
                0.1f,
                0.25f,
                0.5f,
                0.75f);
            SlowReverseRates = ReadOnlyArray.AsReadOnlyArray<float>(
                0.1f,
                0.25f,
                0.5f,
                0.75f);

            // 0.05f is a float widened to double, so the small step comes out at about 50 ms.
            StepSmall = TimeSpan.FromSeconds(0.05f);
            StepMedium = TimeSpan.FromSeconds(1);
            StepLarge = TimeSpan.FromSeconds(5);
            PositionRefreshInterval = TimeSpan.FromMilliseconds(20);
            CueStep = TimeSpan.FromSeconds(5);
            ResumePlaybackAfterCueStep = true;
        }

        /// <summary>
        /// Copies every value onto destination through its public setters, so each write goes
        /// through the destination's own Notifier.SetProperty.
        /// </summary>
        public override void CopyTo(AudioVisualSettings destination, bool deepCopy = false)
        {
            destination.ContinuousSeekInterval = this.ContinuousSeekInterval;
            // The rate lists are assigned by reference, so source and destination end up holding
            // the same list objects.
            destination.FastForwardRates = this.FastForwardRates;
            destination.FastReverseRates = this.FastReverseRates;
            destination.SlowForwardRates = this.SlowForwardRates;
            destination.SlowReverseRates = this.SlowReverseRates;
            destination.StepSmall = this.StepSmall;
            destination.StepMedium = this.StepMedium;
            destination.StepLarge = this.StepLarge;
            destination.PositionRefreshInterval = this.PositionRefreshInterval;
            destination.CueStep = this.CueStep;
            destination.ResumePlaybackAfterCueStep = this.ResumePlaybackAfterCueStep;

            // The engine settings are assigned directly rather than passed through a CopyTo of
            // their own.
            destination.PlayerSettings = this.PlayerSettings;
            destination.EncoderSettings = this.EncoderSettings;
            destination.ProbeSettings = this.ProbeSettings;

            // The Options properties are get-only and cannot be reassigned. The destination's
            // existing lists are therefore refilled through SetItems with the source's read-only
            // view.
            destination.PlayerSettingsOptions.SetItems(this.PlayerSettingsOptions.ReadOnly);
            destination.EncoderSettingsOptions.SetItems(this.EncoderSettingsOptions.ReadOnly);
            destination.ProbeSettingsOptions.SetItems(this.ProbeSettingsOptions.ReadOnly);
        }
        #endregion //Methods


        #region Properties

        public AudioVisualPlayerSettings PlayerSettings
        {
            get => _playbackEngineSettings;
            set { Notifier.SetProperty(ref _playbackEngineSettings, value); }
        }

        public AudioVisualEncoderSettings EncoderSettings
        {
            get => _transcodeEngineSettings;
            set { Notifier.SetProperty(ref _transcodeEngineSettings, value); }
        }

        public AudioVisualProbeSettings ProbeSettings
        {
            get => _probeSettings;
            set { Notifier.SetProperty(ref _probeSettings, value); }
        }


        public TimeSpan ContinuousSeekInterval
        {
            get => _continuousSeekInterval;
            set { Notifier.SetProperty(ref _continuousSeekInterval, value); }
        }

        public TimeSpan PositionRefreshInterval
        {
            get => _positionRefreshInterval;
            set { Notifier.SetProperty(ref _positionRefreshInterval, value); }
        }

        public IReadOnlyArray<float> FastForwardRates
        {
            get => _fastForwardRates;
            set { Notifier.SetProperty(ref _fastForwardRates, value); }
        }

        public IReadOnlyArray<float> FastReverseRates
        {
            get => _fastReverseRates;
            set { Notifier.SetProperty(ref _fastReverseRates, value); }
        }

        public IReadOnlyArray<float> SlowForwardRates
        {
            get => _slowForwardRates;
            set { Notifier.SetProperty(ref _slowForwardRates, value); }
        }

        public IReadOnlyArray<float> SlowReverseRates
        {
            get => _slowReverseRates;
            set { Notifier.SetProperty(ref _slowReverseRates, value); }
        }

        public TimeSpan StepSmall
        {
            get => _stepSmall;
            set { Notifier.SetProperty(ref _stepSmall, value); }
        }

        public TimeSpan StepMedium
        {
            get => _stepMedium;
            set { Notifier.SetProperty(ref _stepMedium, value); }
        }

        public TimeSpan StepLarge
        {
            get => _stepLarge;
            set { Notifier.SetProperty(ref _stepLarge, value); }
        }

        public TimeSpan CueStep
        {
            get => _cueStep;
            set { Notifier.SetProperty(ref _cueStep, value); }
        }

        public bool ResumePlaybackAfterCueStep
        {
            get => _resumePlaybackAfterCueStep;
            set { Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value); }
        }


        /// <summary>
        /// Each list is created with the object and never swapped, so callers can keep a reference
        /// to it. CopyTo changes its contents through SetItems.
        /// </summary>
        public Options<AudioVisualPlayerSettings> PlayerSettingsOptions { get; } = new Options<AudioVisualPlayerSettings>();
        public Options<AudioVisualEncoderSettings> EncoderSettingsOptions { get; } = new Options<AudioVisualEncoderSettings>();
        public Options<AudioVisualProbeSettings> ProbeSettingsOptions { get; } = new Options<AudioVisualProbeSettings>();
        #endregion //Properties
    }
}
