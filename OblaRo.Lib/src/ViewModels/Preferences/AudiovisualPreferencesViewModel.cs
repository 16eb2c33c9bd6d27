/*
 * Backs the audio and video preferences pane. Reload copies the app's audiovisual and
 * media-registration settings into bindable properties and option lists; the user edits them;
 * SaveChanges writes them back. Each engine list holds clones of the offered settings, so edits to
 * a selected engine stay on those copies until a save assigns them. Choosing a playback or
 * transcode engine refills the dependent decoder, renderer or encoder lists. IsDirty runs the same
 * write step against clones of the settings and compares them. Playback rates are edited as one
 * space-separated string, which is split into four sorted rate lists on save.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Registered as a single instance behind the interface, so the same object is reused across loads;
/// Reload therefore clears and rebuilds every list and selection it owns.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAudiovisualPreferencesViewModel))]
public sealed class AudiovisualPreferencesViewModel
        : PreferencesPaneViewModelBase, IAudiovisualPreferencesViewModel
{
    private Option<AudiovisualPlayerSettings> _selectedPlaybackEngine;
    private Option<AudiovisualEncoderSettings> _selectedTranscodeEngine;
    private Option<AudiovisualProbeSettings> _selectedProbe;
    private Option<string> _selectedVideoRenderer;
    private Option<string> _selectedAudioOutput;
    private Option<string> _selectedHardwareDecoder;
    private Option<string> _selectedHardwareEncoder;
    private bool _isTranscodeSettingsValid;
    private bool _isPlaybackSettingsValid;
    private bool _isProbeSettingsValid;
    /// <summary>
    /// Cue step in seconds; Reload converts it from a TimeSpan and SaveChangesInternal converts it
    /// back.
    /// </summary>
    private double _cueStep;
    private bool _resumePlaybackAfterCueStep;
    private bool _extendedPlaybackSupport;
    private bool _beginPlaybackWhenPresenting;
    private bool _clearScreenWhenPlaybackCompletes;
    /// <summary>
    /// All playback rates as one space-separated string, built by GetPlaybackRates and parsed by
    /// SetPlaybackRates.
    /// </summary>
    private string _playbackRates;
    private bool _autoOffsetEditLists;

    /// <summary>
    /// Each entry wraps a clone of an offered player settings object, built in Reload, so edits
    /// made through the pane never reach AppSettings until saved.
    /// </summary>
    public ObservableList<Option<AudiovisualPlayerSettings>> PlaybackEngines { get; } = new();

    public ObservableList<Option<AudiovisualEncoderSettings>> TranscodeEngines { get; } = new();

    public ObservableList<Option<AudiovisualProbeSettings>> Probes { get; } = new();

    public Options<string> HardwareDecoders { get; } = new();

    public Options<string> HardwareEncoders { get; } = new();

    public Options<string> VideoRenderers { get; } = new();

    public AudiovisualPreferencesViewModel(
        IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Audio & Video";

        this.SetViewSynchronizationEnabled(HardwareDecoders,   true);
        this.SetViewSynchronizationEnabled(HardwareEncoders,   true);
        this.SetViewSynchronizationEnabled(VideoRenderers,     true);
        this.SetViewSynchronizationEnabled(PlaybackEngines,    true);
        this.SetViewSynchronizationEnabled(TranscodeEngines,   true);
        this.SetViewSynchronizationEnabled(Probes,             true);
    }

    /// <summary>
    /// Resets only cue step, resume-after-cue, begin-on-present and clear-screen to the defaults;
    /// engines, rates and ExtendedPlaybackSupport keep their current values.
    /// </summary>
    public async Task HandlePlaybackDefaultClick()
    {
        var autivisualDefaults = (await GetDefaults()).Audiovisuals;

        // Goes through the CueStep setter, so the default passes the same ConstrainNonNegative
        // step as user input.
        CueStep = autivisualDefaults.CueStep.TotalSeconds;
        ResumePlaybackAfterCueStep = autivisualDefaults.ResumePlaybackAfterCueStep;
        BeginPlaybackWhenPresenting = autivisualDefaults.BeginPlaybackWhenPresenting;
        ClearScreenWhenPlaybackCompletes = autivisualDefaults.BlankScreenWhenPresentedDesignationCompletes;
    }
    
    /// <summary>
    /// Replaces the rate string with the defaults formatted by GetPlaybackRates; nothing is written
    /// to settings until a save.
    /// </summary>
    public async Task HandlePlaybackRatesDefaultClick()
    {
        var autivisualDefaults = (await GetDefaults()).Audiovisuals;

        PlaybackRates = GetPlaybackRates(autivisualDefaults);
    }

    /// <summary>
    /// Order matters here: scalar values first, then selections are nulled before their lists are
    /// emptied, then each list is rebuilt and a selection is picked. Every selection setter fires
    /// its dependent refresh as it goes.
    /// </summary>
    public override async Task Reload(bool reloadCaseSettings)
    {
        var settings = ViewModelContext.AppSettings.Audiovisuals;
        var defaults = await GetDefaults();
        var defaultSettings = defaults.Audiovisuals;

        CueStep = settings.CueStep.TotalSeconds;
        ResumePlaybackAfterCueStep = settings.ResumePlaybackAfterCueStep;
        ExtendedPlaybackSupport = settings.PlayerSettings is not NativePlayerSettings;
        BeginPlaybackWhenPresenting = settings.BeginPlaybackWhenPresenting;

        // Nulling the selections first runs their setters, so the playback path queues the
        // clearing of renderers and decoders, and the encoder selection is reset, before any list
        // is emptied.
        SelectedPlaybackEngine = null;
        SelectedTranscodeEngine = null;
        SelectedProbe = null;
        PlaybackEngines.Clear();
        TranscodeEngines.Clear();
        Probes.Clear();

        // Comes from the media-registration settings, not the audiovisual ones;
        // SaveChangesInternal writes it back to the same place.
        AutoOffsetEditLists = AppSettings.MediaRegistration.AutoOffsetAudiovisualEditLists;

        // Null options are dropped, and each remaining option's value is cloned so the list owns
        // its own copies.
        var playbackEngines = settings.PlayerSettingsOptions
                                      .WhereNotNull()
                                      .Select(o => new Option<AudiovisualPlayerSettings>(
                                                    o.Name,
                                                    o.Value?.Clone()))
                                      .ToReadOnly();
        PlaybackEngines.SetItems(playbackEngines);

        // Matching is by runtime type, not by reference. If the saved player is of the same type
        // as one option, that option's clone receives the saved values through CopyTo. Otherwise
        // the option matching the default player's type is used, then the first option, and the
        // result is null for an empty list.
        var playbackEngine = playbackEngines.FirstOrDefault(
                                            o => o.Value?.GetType() == settings.PlayerSettings?.GetType());
        if (playbackEngine is not null)
        {
            settings.PlayerSettings?.CopyTo(playbackEngine.Value!);
        }
        else
        {
            playbackEngine = playbackEngines.FirstOrDefault(
                                                o => o.Value?.GetType() == defaultSettings.PlayerSettings?.GetType())
                             ?? playbackEngines.FirstOrDefault();
        }
        // The setter queues OnSelectedPlaybackEngineChanged, which fills the decoder and renderer
        // lists from this engine on the main thread.
        SelectedPlaybackEngine = playbackEngine;

        // Same clone, match-by-type and fallback steps as for playback engines. Here the setter
        // refills HardwareEncoders synchronously.
        var transcodeEngines = settings.EncoderSettingsOptions
                                       .WhereNotNull()
                                       .Select(o => new Option<AudiovisualEncoderSettings>(
                                                    o.Name,
                                                    o.Value?.Clone()))
                                       .ToReadOnly();
        TranscodeEngines.SetItems(transcodeEngines);

        var transcodeEngine = transcodeEngines.FirstOrDefault(
                                                  o => o.Value?.GetType() == settings.EncoderSettings?.GetType());
        if (transcodeEngine is not null)
        {
            settings.EncoderSettings?.CopyTo(transcodeEngine.Value!);
        }
        else
        {
            transcodeEngine = transcodeEngines.FirstOrDefault(
                                                  o => o.Value?.GetType() == defaultSettings.EncoderSettings?.GetType())
                              ?? transcodeEngines.FirstOrDefault();
        }
        SelectedTranscodeEngine = transcodeEngine;

        // Same steps again for probes. A probe selection has no dependent lists.
        var probes = settings.ProbeSettingsOptions
                             .WhereNotNull()
                             .Select(o => new Option<AudiovisualProbeSettings>(
                                            o.Name,
                                            o.Value?.Clone()))
                             .ToReadOnly();
        Probes.SetItems(probes);

        var probe = probes.FirstOrDefault(
                              o => o.Value?.GetType() == settings.ProbeSettings?.GetType());
        if (probe is not null)
        {
            settings.ProbeSettings?.CopyTo(probe.Value!);
        }
        else
        {
            probe = probes.FirstOrDefault(
                              o => o.Value?.GetType() == defaultSettings.ProbeSettings?.GetType())
                    ?? probes.FirstOrDefault();
        }
        SelectedProbe = probe;

        ClearScreenWhenPlaybackCompletes = settings.BlankScreenWhenPresentedDesignationCompletes;
        PlaybackRates = GetPlaybackRates(settings);
    }

    /// <summary>
    /// Only the transcode engine is actually checked; the playback and probe flags are always set
    /// true. No selected engine, or a null value, counts as invalid, because the null-coalescing
    /// falls back to false.
    /// </summary>
    public override bool Validate()
    {
        var isPlaybackSettingsValid = true;
        var isTranscodeSettingsValid = false;
        var isProbeSettingsValid = true;

        if (SelectedTranscodeEngine?.Value?.Validate(ViewModelContext.FileManager) ?? false)
        {
            isTranscodeSettingsValid = true;
        }

        IsPlaybackSettingsValid = isPlaybackSettingsValid;
        IsTranscodeSettingsValid = isTranscodeSettingsValid;
        IsProbeSettingsValid = isProbeSettingsValid;

        return isPlaybackSettingsValid && isTranscodeSettingsValid && isProbeSettingsValid;
    }

    /// <summary>
    /// Writes straight into the live settings objects; IsDirty uses the same routine on clones.
    /// </summary>
    public override Task SaveChanges()
    {
        return SaveChangesInternal(AppSettings.Audiovisuals,
                                   AppSettings.MediaRegistration);
    }

    /// <summary>
    /// Applies the pane's state to clones of both settings objects and compares them with the
    /// originals. As a side effect, the hardware choices are also written into the selected engine
    /// objects, which are the pane's own clones.
    /// </summary>
    public override async Task<bool> IsDirty()
    {
        var originalSettings = ViewModelContext.AppSettings.Audiovisuals;
        var currentSettings = originalSettings.Clone();

        var originalRegSettings = ViewModelContext.AppSettings.MediaRegistration;
        var currentRegSettings = originalRegSettings.Clone();

        await SaveChangesInternal(currentSettings, currentRegSettings);

        return !originalSettings.IsEquivalent(currentSettings)
               || !originalRegSettings.IsEquivalent(currentRegSettings);
    }

    /// <summary>
    /// Shared by SaveChanges and IsDirty, so any field added here affects both saving and dirty
    /// detection. The selected option objects are assigned by reference, not copied.
    /// </summary>
    private Task SaveChangesInternal(AudiovisualSettings settings, RegistrationSettings regSettings)
    {
        regSettings.AutoOffsetAudiovisualEditLists = AutoOffsetEditLists;

        settings.CueStep = TimeSpan.FromSeconds(CueStep);
        settings.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;

        // player (may be null)
        if (ExtendedPlaybackSupport)
        {
            var selectedPlayback = SelectedPlaybackEngine?.Value;
            if (selectedPlayback is not null)
            {
                selectedPlayback.HardwareDecoder = SelectedHardwareDecoder?.Value;
                selectedPlayback.VideoRenderer = SelectedVideoRenderer?.Value;
            }
            settings.PlayerSettings = selectedPlayback;
        }
        else
        {
            settings.PlayerSettings = new NativePlayerSettings();
        }

        // transcoder (may be null)
        var selectedEncoder = SelectedTranscodeEngine?.Value;
        // With no selected encoder, EncoderSettings keeps its previous value. The probe below is
        // overwritten even when null.
        if (selectedEncoder is not null)
        {
            selectedEncoder.HardwareDevice = SelectedHardwareEncoder?.Value;

            settings.EncoderSettings = selectedEncoder;
        }

        // probe
        settings.ProbeSettings = SelectedProbe?.Value;

        settings.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
        settings.BlankScreenWhenPresentedDesignationCompletes = ClearScreenWhenPlaybackCompletes;

        // Parses the rate string into the four rate lists; an empty or unparseable string falls
        // back to defaults.
        SetPlaybackRates(settings, PlaybackRates);

        return Task.CompletedTask;
    }


    /// <summary>
    /// The list work is dispatched to the main thread and not awaited; a fault is only logged. For
    /// each list the selection keeps the engine's saved value when it is present, otherwise takes
    /// the first item, or null when the list is empty.
    /// </summary>
    private void OnSelectedPlaybackEngineChanged(AudiovisualPlayerSettings? value)
    {
        OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            VideoRenderers.Clear();
            HardwareDecoders.Clear();
            SelectedVideoRenderer = null;
            if (value is null) { return; }

            var hardwareDecoders = value.HardwareDecoderOptions
                                        .ReadOnly
                                        .WhereNotNull()
                                        .Select(o => Option.Create(o.Name, o.Value))
                                        .ToReadOnly();
            HardwareDecoders.SetItems(hardwareDecoders);
            SelectedHardwareDecoder = hardwareDecoders
                                          .FirstOrDefault(v => value.HardwareDecoder == v.Value)
                                      ?? hardwareDecoders.FirstOrDefault();

            var videoRenderers = value.VideoRendererOptions
                                      .ReadOnly
                                      .WhereNotNull()
                                      .Select(o => Option.Create(o.Name, o.Value))
                                      .ToReadOnly();
            VideoRenderers.SetItems(videoRenderers);
            SelectedVideoRenderer = videoRenderers
                                        .FirstOrDefault(v => value.VideoRenderer == v.Value)
                                    ?? videoRenderers.FirstOrDefault();
        }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// Merges the four lists into one sorted string, with reverse rates negated and 1 always added.
    /// For example, FastReverse {1,2,4}, SlowReverse {0.5}, SlowForward {0.5} and FastForward {2,4}
    /// give "-4 -2 -1 -0.5 0.5 1 2 4". The "0.##" format rounds to two decimals, so 0.333 shows as
    /// "0.33", and it uses the current culture.
    /// </summary>
    private static string GetPlaybackRates(AudiovisualSettings settings)
    {
        return settings.FastReverseRates
                       .Select(r => -r)
                       .Concat(settings.SlowReverseRates.Select(r => -r))
                       .Concat(settings.SlowForwardRates)
                       .Concat(settings.FastForwardRates)
                       .Append(1f)
                       .Distinct()
                       .OrderBy(r => r)
                       .Select(r => r.ToString("0.##"))
                       .Join(" ");
    }

    private static void SetPlaybackRates(AudiovisualSettings settings, string strRates)
    {
        // A null string becomes empty. Only spaces separate tokens.
        var strs = strRates?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToReadOnly()
                   ?? ReadOnlyArray<string>.Empty;

        // float.TryParse uses the current culture. Tokens that fail to parse become NaN and are
        // dropped, along with infinities.
        var rates = strs.Select(s => float.TryParse(s, out var r) ? r : float.NaN)
                        .Where(r => !r.IsNanOrInfinity())
                        .ToReadOnly();

        // Reverse rates are stored as positive magnitudes. Exactly 0, 1 and -1 fall in none of the
        // four buckets. With "-4 -2 -0.5 0.5 1 2 4", srev is {0.5}, frev {2,4}, sfwd {0.5} and
        // ffwd {2,4}.
        var srev = rates.Where(r => r is > -1 and < 0)
                        .Distinct()
                        .Select(r => -r)
                        .OrderBy(r => r)
                        .ToReadOnly();

        var frev = rates.Where(r => r < -1)
                        .Distinct()
                        .Select(r => -r)
                        .OrderBy(r => r)
                        .ToReadOnly();

        var sfwd = rates.Where(r => r is > 0 and < 1)
                        .Distinct()
                        .OrderBy(r => r)
                        .ToReadOnly();

        var ffwd = rates.Where(r => r > 1)
                        .Distinct()
                        .OrderBy(r => r)
                        .ToReadOnly();

        var hasSlow = (srev.Count > 0) || (sfwd.Count > 0);
        var hasFast = (frev.Count > 0) || (ffwd.Count > 0);

        // A missing class is filled only on its forward side from fresh defaults; the mirroring
        // below then copies it to the reverse side.
        if (!hasFast || !hasSlow)
        {
            var defaults = new AudiovisualSettings();
            defaults.SetDefaults();
            if (!hasSlow) { sfwd = defaults.SlowForwardRates; }
            if (!hasFast) { ffwd = defaults.FastForwardRates; }
        }

        // Each empty direction borrows the other's values. For example, "0.5 2" gives srev {0.5}
        // from sfwd and frev {2} from ffwd.
        if (srev.Count == 0) { srev = sfwd; }
        if (sfwd.Count == 0) { sfwd = srev; }

        if (ffwd.Count == 0) { ffwd = frev; }
        if (frev.Count == 0) { frev = ffwd; }

        // The fast-reverse list always ends up containing 1, so the earlier example stores frev as
        // {1,2,4}. GetPlaybackRates then shows it as -1.
        if (!frev.Contains(1f)) { frev = frev.Prepend(1f).ToReadOnly(); }

        settings.SlowForwardRates =    sfwd;
        settings.SlowReverseRates =    srev;
        settings.FastForwardRates =    ffwd;
        settings.FastReverseRates =    frev;
    }


    public Option<AudiovisualPlayerSettings> SelectedPlaybackEngine
    {
        get => _selectedPlaybackEngine;
        set
        {
            // Nothing further runs unless the stored value actually changed. After a change, the
            // dependent lists are refreshed before the property change is raised explicitly.
            if (!Notifier.SetProperty(ref _selectedPlaybackEngine, value, out _, true)) { return; }

            OnSelectedPlaybackEngineChanged(value?.Value);
            OnPropertyChanged(nameof(SelectedPlaybackEngine));
        }
    }

    public Option<AudiovisualEncoderSettings> SelectedTranscodeEngine
    {
        get => _selectedTranscodeEngine;
        set
        {
            // The encoder selection is cleared first. The HardwareEncoders list is refilled only
            // for a non-null engine, choosing the engine's saved device when present or else the
            // first item.
            if (!Notifier.SetProperty(ref _selectedTranscodeEngine, value, out _, true)) { return; }

            SelectedHardwareEncoder = null;
            if (value?.Value is not null)
            {
                var hardwareEncoders = value.Value.HardwareDeviceOptions
                                            .ReadOnly
                                            .WhereNotNull()
                                            .Select(o => Option.Create(o.Name, o.Value))
                                            .ToReadOnly();

                HardwareEncoders.SetItems(hardwareEncoders);
                SelectedHardwareEncoder = hardwareEncoders.FirstOrDefault(v => value.Value.HardwareDevice == v.Value)
                                          ?? hardwareEncoders.FirstOrDefault();
            }
            OnPropertyChanged(nameof(SelectedTranscodeEngine));
        }
    }

    public Option<AudiovisualProbeSettings> SelectedProbe
    {
        get => _selectedProbe;
        set
        {
            if (!Notifier.SetProperty(ref _selectedProbe, value, out _, true)) { return; }

            OnPropertyChanged(nameof(SelectedProbe));
        }
    }

    public Option<string> SelectedHardwareDecoder
    {
        get => _selectedHardwareDecoder;
        set => Notifier.SetProperty(ref _selectedHardwareDecoder, value);
    }

    public Option<string> SelectedHardwareEncoder
    {
        get => _selectedHardwareEncoder;
        set => Notifier.SetProperty(ref _selectedHardwareEncoder, value);
    }

    public Option<string> SelectedAudioOutput
    {
        get => _selectedAudioOutput;
        set => Notifier.SetProperty(ref _selectedAudioOutput, value);
    }

    public Option<string> SelectedVideoRenderer
    {
        get => _selectedVideoRenderer;
        set => Notifier.SetProperty(ref _selectedVideoRenderer, value);
    }

    public string PlaybackRates
    {
        get => _playbackRates;
        set => Notifier.SetProperty(ref _playbackRates, value);
    }

    public bool IsPlaybackSettingsValid
    {
        get => _isPlaybackSettingsValid;
        set => Notifier.SetProperty(ref _isPlaybackSettingsValid, value);
    }

    public bool IsTranscodeSettingsValid
    {
        get => _isTranscodeSettingsValid;
        set => Notifier.SetProperty(ref _isTranscodeSettingsValid, value);
    }

    public bool IsProbeSettingsValid
    {
        get => _isProbeSettingsValid;
        set => Notifier.SetProperty(ref _isProbeSettingsValid, value);
    }

    public bool AutoOffsetEditLists
    {
        get => _autoOffsetEditLists;
        set => Notifier.SetProperty(ref _autoOffsetEditLists, value);
    }
        

    /// <summary>
    /// Input passes through ConstrainNonNegative with 3600 before it is stored, including values
    /// set by Reload and the defaults handler.
    /// </summary>
    public double CueStep
    {
        get => _cueStep;
        set => Notifier.SetProperty(ref _cueStep, value.ConstrainNonNegative(3600));
    }

    public bool ResumePlaybackAfterCueStep
    {
        get => _resumePlaybackAfterCueStep;
        set => Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value);
    }

    public bool BeginPlaybackWhenPresenting
    {
        get => _beginPlaybackWhenPresenting;
        set => Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value);
    }

    /// <summary>
    /// Reload sets this to true when the saved player is anything but NativePlayerSettings. When it
    /// is false, saving replaces the player with a new NativePlayerSettings.
    /// </summary>
    public bool ExtendedPlaybackSupport
    {
        get => _extendedPlaybackSupport;
        set => Notifier.SetProperty(ref _extendedPlaybackSupport, value);
    }

    public bool ClearScreenWhenPlaybackCompletes
    {
        get => _clearScreenWhenPlaybackCompletes;
        set => Notifier.SetProperty(ref _clearScreenWhenPlaybackCompletes, value);
    }
}
