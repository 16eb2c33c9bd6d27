/*
 * View model that copies a ForcedAlignerSettings object into bindable properties for a settings
 * dialog, then builds a new settings object back from the edited values. SetSettings resets a
 * private Settings copy to defaults and copies the incoming object into it. GetSettings starts a
 * fresh object from defaults, copies that private copy over it, and then overlays the edited
 * properties, so settings the dialog does not show carry through. Durations are edited as whole
 * seconds and the prune score as an integer percentage, and both are converted in each direction.
 * The alignment parameters and the audio sample rate are always loaded, but they are written back
 * only when their matching UseCustom flag is on. If SetSettings was never called, GetSettings
 * copies from an untouched new instance instead of from the caller's values.
 */
using OblaRo.Extensions;
using OblaRo.Settings;
namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Exposes ForcedAlignerSettings properties for UI editing in a dialog.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IAutoSyncSettingsViewModel) })]
public class AutoSyncSettingsViewModel : ViewModelBase, IAutoSyncSettingsViewModel
{
    #region Initialization

    public AutoSyncSettingsViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "ProSync Settings";
    }

    /// <summary>
    /// Populates view model properties from the given settings.
    /// </summary>
    public void SetSettings(ForcedAlignerSettings settings)
    {
        // The private copy is reset and then filled from the caller's object; GetSettings later
        // uses it for every value the dialog does not edit.
        Settings.SetDefaults();
        settings.CopyTo(Settings, true);

        // SetSettings never assigns UseCustomAlignmentParameters or UseCustomAudioEncoding, so
        // they keep their current values, which are false on a new instance.
        ResourceScalingPercent = settings.ResourceUtilizationPercent;
        IsTranscriptionSearchBeginEnabled = settings.IsTranscriptionSearchBeginEnabled;
        // The cast drops fractional seconds, so a duration of 90.7 seconds shows as 90.
        TranscriptionSearchBeginDurationSeconds = (int) settings.TranscriptionSearchBeginDuration.TotalSeconds;
        TranscriptionSearchBeginLineCount = settings.TranscriptionSearchBeginLineCount;
        IsTranscriptionSearchEndEnabled = settings.IsTranscriptionSearchEndEnabled;
        TranscriptionSearchEndDurationSeconds = (int) settings.TranscriptionSearchEndDuration.TotalSeconds;
        TranscriptionSearchEndLineCount = settings.TranscriptionSearchEndLineCount;
        IsLoggingEnabled = settings.IsLoggingEnabled;
        LogGentle = settings.LogGentle;
        LogKaldi = settings.LogKaldi;
        MfccCount = settings.MfccCount;
        SpliceLeftRight = settings.SpliceLeftRight;
        IvectorPeriod = settings.IvectorPeriod;
        GselectCount = settings.GselectCount;
        SearchBeamWidth = settings.SearchBeamWidth;
        LatticeRetentionBeamWidth = settings.LatticeRetentionBeamWidth;
        MaxActivePathCount = settings.MaxActivePathCount;
        AudioSampleRate = settings.AudioSampleRate;
        IsPruningEnabled = settings.IsPruningEnabled;
        // The fraction is scaled to a percentage, so a score of 0.5 shows as 50.
        PruneBelowScorePercentage = (settings.PruneBelowScore * 100).ToInt32();
        PruneBelowSynchedWordCount = settings.PruneBelowSynchedWordCount;
    }

    /// <summary>
    /// Creates settings using current view model values, but makes use of
    /// settings not exposed in the user interface.
    /// </summary>
    public ForcedAlignerSettings GetSettings()
    {
        // Values are layered in three steps: defaults, then the stored copy, then the edited
        // values, with each step overriding the one before it.
        var settings = new ForcedAlignerSettings();
        settings.SetDefaults();
        Settings.CopyTo(settings, true);

        settings.ResourceUtilizationPercent = ResourceScalingPercent;
        settings.IsTranscriptionSearchBeginEnabled = IsTranscriptionSearchBeginEnabled;
        // Whole seconds become a TimeSpan again, so 90 gives one minute thirty seconds.
        settings.TranscriptionSearchBeginDuration = TimeSpan.FromSeconds(TranscriptionSearchBeginDurationSeconds);
        settings.TranscriptionSearchBeginLineCount = TranscriptionSearchBeginLineCount;
        settings.IsTranscriptionSearchEndEnabled = IsTranscriptionSearchEndEnabled;
        settings.TranscriptionSearchEndDuration = TimeSpan.FromSeconds(TranscriptionSearchEndDurationSeconds);
        settings.TranscriptionSearchEndLineCount = TranscriptionSearchEndLineCount;
        settings.IsLoggingEnabled = IsLoggingEnabled;
        settings.LogGentle = LogGentle;
        // LogKaldi survives only when logging is on: with IsLoggingEnabled false and LogKaldi
        // true, the result is false. LogGentle is not gated this way.
        settings.LogKaldi = IsLoggingEnabled && LogKaldi;
        settings.IsPruningEnabled = IsPruningEnabled;
        // Dividing by the float 100f gives a fraction, so 50 becomes 0.5 rather than being cut to
        // zero by integer division.
        settings.PruneBelowScore = PruneBelowScorePercentage / 100f;
        settings.PruneBelowSynchedWordCount = PruneBelowSynchedWordCount;

        // When this flag is off, these fields keep the values from the stored copy, so any edits
        // made to them in the dialog are dropped.
        if (UseCustomAlignmentParameters)
        {
            settings.MfccCount = MfccCount;
            settings.SpliceLeftRight = SpliceLeftRight;
            settings.IvectorPeriod = IvectorPeriod;
            settings.GselectCount = GselectCount;
            settings.SearchBeamWidth = SearchBeamWidth;
            settings.LatticeRetentionBeamWidth = LatticeRetentionBeamWidth;
            settings.MaxActivePathCount = MaxActivePathCount;
        }

        // Like the alignment block, an edited sample rate is kept only when this flag is on;
        // otherwise the stored copy's rate stands.
        if (UseCustomAudioEncoding)
        {
            settings.AudioSampleRate = AudioSampleRate;
        }

        return settings;
    }

    #endregion

    #region Private Properties

    // Holds the settings most recently given to SetSettings, so that values with no matching
    // property here still reach GetSettings.
    private ForcedAlignerSettings Settings { get; } = new();
    
    #endregion

    #region Public Properties

    //// ResourceScalingPercent
    private float _resourceScalingPercent;
    // Unlike the prune score, this value passes through unchanged in both directions, with no
    // percentage scaling.
    public float ResourceScalingPercent
    {
        get { return _resourceScalingPercent; }
        set { Notifier.SetProperty(ref _resourceScalingPercent, value, nameof(ResourceScalingPercent)); }
    }

    //// IsTranscriptionSearchBeginEnabled
    private bool _isTranscriptionSearchBeginEnabled = false;
    public bool IsTranscriptionSearchBeginEnabled
    {
        get
        { return _isTranscriptionSearchBeginEnabled; }
        set { Notifier.SetProperty(ref _isTranscriptionSearchBeginEnabled, value, nameof(IsTranscriptionSearchBeginEnabled)); }
    }

    //// TranscriptionSearchBeginDurationSeconds
    private int _transcriptionSearchBeginDurationSeconds = 0;
    // Edited in whole seconds and converted to and from TranscriptionSearchBeginDuration.
    public int TranscriptionSearchBeginDurationSeconds
    {
        get { return _transcriptionSearchBeginDurationSeconds; }
        set { Notifier.SetProperty(ref _transcriptionSearchBeginDurationSeconds, value, nameof(TranscriptionSearchBeginDurationSeconds)); }
    }

    //// TranscriptionSearchBeginLineCount
    private int _transcriptionSearchBeginLineCount = 0;
    public int TranscriptionSearchBeginLineCount
    {
        get { return _transcriptionSearchBeginLineCount; }
        set { Notifier.SetProperty(ref _transcriptionSearchBeginLineCount, value, nameof(TranscriptionSearchBeginLineCount)); }
    }

    //// IsTranscriptionSearchEndEnabled
    private bool _isTranscriptionSearchEndEnabled = false;
    public bool IsTranscriptionSearchEndEnabled
    {
        get
        { return _isTranscriptionSearchEndEnabled; }
        set { Notifier.SetProperty(ref _isTranscriptionSearchEndEnabled, value, nameof(IsTranscriptionSearchEndEnabled)); }
    }

    //// TranscriptionSearchEndDurationSeconds
    private int _transcriptionSearchEndDurationSeconds;
    // Edited in whole seconds and converted to and from TranscriptionSearchEndDuration.
    public int TranscriptionSearchEndDurationSeconds
    {
        get { return _transcriptionSearchEndDurationSeconds; }
        set { Notifier.SetProperty(ref _transcriptionSearchEndDurationSeconds, value, nameof(TranscriptionSearchEndDurationSeconds)); }
    }

    //// TranscriptionSearchEndLineCount
    private int _transcriptionSearchEndLineCount;
    public int TranscriptionSearchEndLineCount
    {
        get { return _transcriptionSearchEndLineCount; }
        set { Notifier.SetProperty(ref _transcriptionSearchEndLineCount, value, nameof(TranscriptionSearchEndLineCount)); }
    }

    //// IsLoggingEnabled
    private bool _isLoggingEnabled;
    public bool IsLoggingEnabled
    {
        get { return _isLoggingEnabled; }
        set { Notifier.SetProperty(ref _isLoggingEnabled, value, nameof(IsLoggingEnabled)); }
    }

    //// LogGentle
    private bool _logGentle;
    public bool LogGentle
    {
        get { return _logGentle; }
        set { Notifier.SetProperty(ref _logGentle, value, nameof(LogGentle)); }
    }

    //// LogKaldi
    private bool _logKaldi;
    // This flag reaches the result only while IsLoggingEnabled is also true.
    public bool LogKaldi
    {
        get { return _logKaldi; }
        set { Notifier.SetProperty(ref _logKaldi, value, nameof(LogKaldi)); }
    }

    //// UseCustomAlignmentParameters
    private bool _useCustomAlignmentParameters = false;
    // This flag is never loaded from settings; it only decides whether GetSettings writes back the
    // seven alignment values below.
    public bool UseCustomAlignmentParameters
    {
        get { return _useCustomAlignmentParameters; }
        set { Notifier.SetProperty(ref _useCustomAlignmentParameters, value, nameof(UseCustomAlignmentParameters)); }
    }

    //// MfccCount
    private int _mfccCount;
    public int MfccCount
    {
        get { return _mfccCount; }
        set { Notifier.SetProperty(ref _mfccCount, value, nameof(MfccCount)); }
    }

    //// SpliceLeftRight
    private int _spliceLeftRight;
    public int SpliceLeftRight
    {
        get { return _spliceLeftRight; }
        set { Notifier.SetProperty(ref _spliceLeftRight, value, nameof(SpliceLeftRight)); }
    }

    //// IvectorPeriod
    private int _ivectorPeriod;
    public int IvectorPeriod
    {
        get { return _ivectorPeriod; }
        set { Notifier.SetProperty(ref _ivectorPeriod, value, nameof(IvectorPeriod)); }
    }

    //// GselectCount
    private int _gselectCount;
    public int GselectCount
    {
        get { return _gselectCount; }
        set { Notifier.SetProperty(ref _gselectCount, value, nameof(GselectCount)); }
    }

    //// SearchBeamWidth
    private int _searchBeamWidth;
    public int SearchBeamWidth
    {
        get { return _searchBeamWidth; }
        set { Notifier.SetProperty(ref _searchBeamWidth, value, nameof(SearchBeamWidth)); }
    }

    //// LatticeRetentionBeamWidth
    private int _latticeRetentionBeamWidth;
    public int LatticeRetentionBeamWidth
    {
        get { return _latticeRetentionBeamWidth; }
        set { Notifier.SetProperty(ref _latticeRetentionBeamWidth, value, nameof(LatticeRetentionBeamWidth)); }
    }

    //// MaxActivePathCount
    private int _maxActivePathCount;
    public int MaxActivePathCount
    {
        get { return _maxActivePathCount; }
        set { Notifier.SetProperty(ref _maxActivePathCount, value, nameof(MaxActivePathCount)); }
    }

    //// UseCustomAudioEncoding
    private bool _useCustomAudioEncoding = false;
    // This flag is never loaded from settings; it only decides whether GetSettings writes back
    // AudioSampleRate.
    public bool UseCustomAudioEncoding
    {
        get { return _useCustomAudioEncoding; }
        set { Notifier.SetProperty(ref _useCustomAudioEncoding, value, nameof(UseCustomAudioEncoding)); }
    }

    //// AudioSampleRate
    private int _audioSampleRate;
    public int AudioSampleRate
    {
        get { return _audioSampleRate; }
        set { Notifier.SetProperty(ref _audioSampleRate, value, nameof(AudioSampleRate)); }
    }

    //// IsPruningEnabled
    private bool _isPruningEnabled = false;
    public bool IsPruningEnabled
    {
        get { return _isPruningEnabled; }
        set { Notifier.SetProperty(ref _isPruningEnabled, value, nameof(IsPruningEnabled)); }
    }

    private int _pruneBelowScorePercentage = 0;
    // This is PruneBelowScore expressed as an integer percentage, so 50 here corresponds to 0.5 in
    // the settings.
    public int PruneBelowScorePercentage
    {
        get { return _pruneBelowScorePercentage; }
        set { Notifier.SetProperty(ref _pruneBelowScorePercentage, value, nameof(PruneBelowScorePercentage)); }
    }

    private int _pruneBelowSynchedWordCount = 0;
    public int PruneBelowSynchedWordCount
    {
        get { return _pruneBelowSynchedWordCount; }
        set { Notifier.SetProperty(ref _pruneBelowSynchedWordCount, value, nameof(PruneBelowSynchedWordCount)); }
    }

    #endregion
}
