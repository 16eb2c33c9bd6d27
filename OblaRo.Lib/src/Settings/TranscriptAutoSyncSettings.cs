/*
 * Holds word and line counts, score thresholds and a nested TranscriberSettings for transcript
 * syncing. The constructor applies SetDefaults, which also resets the nested settings, so one call
 * restores all of it.
 */
namespace OblaRo.Settings;

public class TranscriptAutoSyncSettings : SettingsBase<TranscriptAutoSyncSettings>
{
    #region Constructor
    
    public TranscriptAutoSyncSettings() {
        
        SetDefaults();
    }
    
    #endregion

    #region Public Methods

    /// <summary>
    /// A fresh instance gets the defaults through its constructor, including a new
    /// TranscriberSettings.
    /// </summary>
    public override TranscriptAutoSyncSettings CloneEmpty() => new();
    
    public sealed override void SetDefaults() {
        
        FirstRemarkSearchLineCount                     = 400;
        FirstRemarkCount                               = 25;
        FirstRemarkSearchWindowWordCount               = 10;
        
        LineSearchWindowWordCount                      = 100;
        LineSearchWordMatchCount                       = 20;
        SkipLinesWithAllCapsUnpunctuatedWordCountMaximum = 2;
        SegmentEndOnLineSkipCount                      = 25;
        // Both float settings here are fractions below 1: AllCapsScorePenalty is 0.8 and
        // MatchScoreMinimum is 0.75.
        AllCapsScorePenalty                            = 0.8f;
        MatchScoreMinimum                              = 0.75f;
        PruneMatchCountTolerance                       = 4;
        ClosureLineSearchCount                         = 10;

        // The TranscriberSettings initializer runs before the constructor body, so the nested
        // instance exists when the constructor calls this; that instance's own constructor has
        // already applied the same defaults once.
        TranscriberSettings.SetDefaults();
    }

    #endregion

    #region Parameters
    
    public int FirstRemarkSearchLineCount { get; set; }
    public int FirstRemarkCount { get; set; }

    public int FirstRemarkSearchWindowWordCount { get; set; }
    
    public int LineSearchWindowWordCount { get; set; }
    public int LineSearchWordMatchCount { get; set; }
    public float AllCapsScorePenalty { get; set; }
    
    public int SegmentEndOnLineSkipCount { get; set; }
    
    public int PruneMatchCountTolerance { get; set; }
    
    public int ClosureLineSearchCount { get; set; }
    public int SkipLinesWithAllCapsUnpunctuatedWordCountMaximum { get; set; }
    public float MatchScoreMinimum { get; set; }

    /// <summary>
    /// Get-only: the nested instance is never replaced, so callers holding it see the values
    /// SetDefaults writes.
    /// </summary>
    public TranscriberSettings TranscriberSettings { get; } = new();
    
    #endregion
}
