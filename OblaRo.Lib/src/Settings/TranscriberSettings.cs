/*
 * Holds the transcriber's limits, namely word and remark durations, the remark word-count range
 * and the model name, all set to their defaults by SetDefaults from the constructor.
 */
namespace OblaRo.Settings;

public class TranscriberSettings : SettingsBase<TranscriberSettings>
{
    #region Constructor
    
    public TranscriberSettings() {
        
        SetDefaults();
    }
    
    #endregion

    #region Public Methods

    /// <summary>
    /// The new instance runs SetDefaults in its constructor, so it carries the defaults rather than
    /// empty values.
    /// </summary>
    public override TranscriberSettings CloneEmpty() => new();
    
    public sealed override void SetDefaults() {
        
        WordDurationMax            = TimeSpan.FromSeconds(2);
        RemarkThreshold            = TimeSpan.FromSeconds(0.1);
        RemarkWordCountMinimum     = 1;
        RemarkWordCountMaximum     = 25;
        Model                      = "SmallEn";
    }

    #endregion

    #region Parameters
    
    /// <summary>
    /// The zero initializer is overwritten by SetDefaults in the constructor, which sets 0.1 s.
    /// </summary>
    public TimeSpan RemarkThreshold { get; set; } = TimeSpan.Zero; 
    
    public int RemarkWordCountMaximum { get; set; }
    public int RemarkWordCountMinimum { get; set; }
    public TimeSpan WordDurationMax { get; set; }

    /// <summary>
    /// Declared non-null but initialized with null!; SetDefaults assigns it before the constructor
    /// returns.
    /// </summary>
    public string Model { get; set; } = null!;
    
    #endregion
}
