/*
 * Holds playback behaviour for audiovisual media: continuous seek intervals, rate lists for fast
 * and slow play in each direction, step sizes, cue stepping, presenting flags, and the chosen
 * player, encoder and probe settings with their option lists. SetDefaults fills in the timings,
 * rates and flags, but leaves the three engine settings and their option lists as they were.
 * IsEquivalent checks only timings, rates and flags. CopyTo passes every value, the engine
 * settings objects and the option lists to another instance.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Settings
{
	public class AudiovisualSettings : Settings<AudiovisualSettings>
	{
		/// <summary>
		/// Rate lists start as empty arrays instead of null, so they can be read before SetDefaults
		/// runs.
		/// </summary>
		private IReadOnlyArray<float> _fastForwardRates = ReadOnlyArray<float>.Empty;
		private IReadOnlyArray<float> _fastReverseRates = ReadOnlyArray<float>.Empty;
		private IReadOnlyArray<float> _slowForwardRates = ReadOnlyArray<float>.Empty;
		private IReadOnlyArray<float> _slowReverseRates = ReadOnlyArray<float>.Empty;
		private TimeSpan _stepSmall;
		private TimeSpan _stepMedium;
		private TimeSpan _stepLarge;
		private TimeSpan _cueStep;
		private bool _resumePlaybackAfterCueStep;
		private TimeSpan _continuousSeekForwardInterval;
		private TimeSpan _continuousSeekReverseInterval;
		private TimeSpan _positionRefreshInterval;
		private AudiovisualPlayerSettings _playbackEngineSettings;
		private AudiovisualEncoderSettings _transcodeEngineSettings;
		private AudiovisualProbeSettings _probeSettings;
		private bool _beginPlaybackWhenPresenting;
		private bool _blankScreenWhenPresentedDesignationCompletes;
		
		/// <summary>
		/// Shared static arrays that SetDefaults assigns to every instance. The fast reverse list
		/// starts at 1x, while the fast forward list starts at 1.5x.
		/// </summary>
		private static readonly IReadOnlyArray<float> DefaultFastForwardRates = ReadOnlyArray.AsReadOnlyArray(new[] { 1.5f, 2f, 5f, 10f, 30f, 60f });
		private static readonly IReadOnlyArray<float> DefaultFastReverseRates = ReadOnlyArray.AsReadOnlyArray(new[] { 1f, 1.5f, 2f, 5f, 10f, 30f, 60f });
		/// <summary>
		/// Slow rates are fractions of normal speed, from 0.1x to 0.75x, and are the same in both
		/// directions.
		/// </summary>
		private static readonly IReadOnlyArray<float> DefaultSlowForwardRates = ReadOnlyArray.AsReadOnlyArray(new[] { 0.1f, 0.25f, 0.50f, 0.75f });
		private static readonly IReadOnlyArray<float> DefaultSlowReverseRates = ReadOnlyArray.AsReadOnlyArray(new[] { 0.1f, 0.25f, 0.50f, 0.75f });

		public AudiovisualPlayerSettings PlayerSettings
		{
			get => _playbackEngineSettings;
			set => this.Notifier.SetProperty(ref _playbackEngineSettings, value);
		}

		public AudiovisualEncoderSettings EncoderSettings
		{
			get => _transcodeEngineSettings;
			set => this.Notifier.SetProperty(ref _transcodeEngineSettings, value);
		}
		
		public AudiovisualProbeSettings ProbeSettings
		{
			get => _probeSettings;
			set => this.Notifier.SetProperty(ref _probeSettings, value);
		}

		public TimeSpan ContinuousSeekForwardInterval
		{
			get => _continuousSeekForwardInterval;
			set => this.Notifier.SetProperty(ref _continuousSeekForwardInterval, value);
		}
		
		public TimeSpan ContinuousSeekReverseInterval
		{
			get => _continuousSeekReverseInterval;
			set => this.Notifier.SetProperty(ref _continuousSeekReverseInterval, value);
		}
		
		public TimeSpan PositionRefreshInterval
		{
			get => _positionRefreshInterval;
			set => this.Notifier.SetProperty(ref _positionRefreshInterval, value);
		}
		
		public IReadOnlyArray<float> FastForwardRates
		{
			get => _fastForwardRates;
			set => this.Notifier.SetProperty(ref _fastForwardRates, value);
		}
		
		public IReadOnlyArray<float> FastReverseRates
		{
			get => _fastReverseRates;
			set => this.Notifier.SetProperty(ref _fastReverseRates, value);
		}
		
		public IReadOnlyArray<float> SlowForwardRates
		{
			get => _slowForwardRates;
			set => this.Notifier.SetProperty(ref _slowForwardRates, value);
		}
		
		public IReadOnlyArray<float> SlowReverseRates
		{
			get => _slowReverseRates;
			set => this.Notifier.SetProperty(ref _slowReverseRates, value);
		}
			
		public TimeSpan StepSmall
		{
			get => _stepSmall;
			set => this.Notifier.SetProperty(ref _stepSmall, value);
		}
		
		public TimeSpan StepMedium
		{
			get => _stepMedium;
			set => this.Notifier.SetProperty(ref _stepMedium, value);
		}
		
		public TimeSpan StepLarge
		{
			get => _stepLarge;
			set => this.Notifier.SetProperty(ref _stepLarge, value);
		}
		
		public TimeSpan CueStep
		{
			get => _cueStep;
			set => this.Notifier.SetProperty(ref _cueStep, value);
		}
		
		public bool ResumePlaybackAfterCueStep
		{
			get => _resumePlaybackAfterCueStep;
			set => this.Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value);
		}

		public bool BeginPlaybackWhenPresenting
		{
			get => _beginPlaybackWhenPresenting;
			set => this.Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value);
		}
		
		public bool BlankScreenWhenPresentedDesignationCompletes
		{
			get => _blankScreenWhenPresentedDesignationCompletes;
			set => this.Notifier.SetProperty(ref _blankScreenWhenPresentedDesignationCompletes, value);
		}

		public Options<AudiovisualPlayerSettings> PlayerSettingsOptions { get; } = new();
		public Options<AudiovisualEncoderSettings> EncoderSettingsOptions { get; } = new();
		public Options<AudiovisualProbeSettings> ProbeSettingsOptions { get; } = new();
		
		public override void SetDefaults()
		{
			// Reverse continuous seeking uses a longer interval (225 ms) than forward seeking (125
			// ms).
			ContinuousSeekForwardInterval = TimeSpan.FromMilliseconds(125);
			ContinuousSeekReverseInterval = TimeSpan.FromMilliseconds(225);
			FastForwardRates = DefaultFastForwardRates;
			FastReverseRates = DefaultFastReverseRates;
			SlowForwardRates = DefaultSlowForwardRates;
			SlowReverseRates = DefaultSlowReverseRates;
			// 0.05 seconds gives a 50 ms small step; the medium and large steps are 1 s and 5 s.
			StepSmall = TimeSpan.FromSeconds(0.05f);
			StepMedium = TimeSpan.FromSeconds(1);
			StepLarge = TimeSpan.FromSeconds(5);
			// An interval of 20 ms corresponds to 50 position refreshes per second.
			PositionRefreshInterval = TimeSpan.FromMilliseconds(20);
			BeginPlaybackWhenPresenting = true;
			CueStep = TimeSpan.FromSeconds(5);
			ResumePlaybackAfterCueStep = true;
			// PlayerSettings, EncoderSettings, ProbeSettings and their option lists are not
			// touched here.
			BlankScreenWhenPresentedDesignationCompletes = false;
		}

		/// <summary>
		/// The player, encoder and probe settings are not compared, and the tolerance is not
		/// passed down, so changes to them alone count as equivalent.
		/// </summary>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			// Checks in order and returns at the first difference: the seek and refresh intervals,
			// then the four rate lists, then step and cue sizes, then the flags, which are
			// compared exactly.
			if(!(other is AudiovisualSettings settings))
				return false;

			if(!settings.ContinuousSeekReverseInterval.IsEquivalent(ContinuousSeekReverseInterval))
				return false;
			
			if(!settings.ContinuousSeekForwardInterval.IsEquivalent(ContinuousSeekForwardInterval))
				return false;
			
			if(!settings.PositionRefreshInterval.IsEquivalent(PositionRefreshInterval))
				return false;
			
			if(!settings.FastForwardRates.IsSequenceEquivalent(FastForwardRates))
				return false;
			
			if(!settings.FastReverseRates.IsSequenceEquivalent(FastReverseRates))
				return false;
			
			if(!settings.SlowForwardRates.IsSequenceEquivalent(SlowForwardRates))
				return false;
			
			if(!settings.SlowReverseRates.IsSequenceEquivalent(SlowReverseRates))
				return false;
			
			if(!settings.StepSmall.IsEquivalent(StepSmall))
				return false;
			
			if(!settings.StepMedium.IsEquivalent(StepMedium))
				return false;

			if(!settings.StepLarge.IsEquivalent(StepLarge))
				return false;

			if(!settings.CueStep.IsEquivalent(CueStep))
				return false;

			if(settings.ResumePlaybackAfterCueStep != ResumePlaybackAfterCueStep)
				return false;

			if(settings.BeginPlaybackWhenPresenting != BeginPlaybackWhenPresenting)
				return false;

			if(settings.BlankScreenWhenPresentedDesignationCompletes != BlankScreenWhenPresentedDesignationCompletes)
				return false;
			
			return true;
		}

		/// <summary>
		/// deepCopy is ignored here. The rate arrays and the three engine settings objects are
		/// assigned as they are, not copied element by element or through their own CopyTo.
		/// </summary>
		public override void CopyTo(AudiovisualSettings destination, bool deepCopy = false)
		{
			destination.ContinuousSeekForwardInterval = ContinuousSeekForwardInterval;
			destination.ContinuousSeekReverseInterval = ContinuousSeekReverseInterval;
			destination.FastForwardRates = FastForwardRates;
			destination.FastReverseRates = FastReverseRates;
			destination.SlowForwardRates = SlowForwardRates;
			destination.SlowReverseRates = SlowReverseRates;
			destination.StepSmall = StepSmall;
			destination.StepMedium = StepMedium;
			destination.StepLarge = StepLarge;
			destination.PositionRefreshInterval = PositionRefreshInterval;
			destination.CueStep = CueStep;
			destination.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;
			destination.PlayerSettings = PlayerSettings;
			destination.EncoderSettings = EncoderSettings;
			destination.ProbeSettings = ProbeSettings;
			destination.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
			// The destination's option lists receive this object's read-only views.
			destination.PlayerSettingsOptions.SetItems(PlayerSettingsOptions.ReadOnly);
			destination.EncoderSettingsOptions.SetItems(EncoderSettingsOptions.ReadOnly);
			destination.ProbeSettingsOptions.SetItems(ProbeSettingsOptions.ReadOnly);
			destination.BlankScreenWhenPresentedDesignationCompletes = BlankScreenWhenPresentedDesignationCompletes;
		}
	}
}
