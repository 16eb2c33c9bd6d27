/*
 * Holds the tuning values for a forced-alignment run: transcript search windows, Kaldi feature and
 * decoding parameters, thread and logging switches, pruning limits and transcript-line filters.
 * The constructor fills the values through SetDefaults, so CloneEmpty also returns a defaulted
 * instance rather than a zeroed one. FillSerializableFields adds the base class's fields first,
 * then pairs each property's name with a getter and a setter. Consumers can read the same object
 * through IForcedAlignerSettings.
 */
using System.Runtime.Serialization;
using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Settings;

public class ForcedAlignerSettings : SettingsBase<ForcedAlignerSettings>, IForcedAlignerSettings, ISerializable
{
    /// <summary>
    /// Defaults are applied at construction, so every new instance starts from the values in
    /// SetDefaults, including instances made by CloneEmpty.
    /// </summary>
    public ForcedAlignerSettings()
    {
        this.SetDefaults();
    }

    /// <summary>
    /// The result does not carry this instance's values. Because the constructor runs SetDefaults,
    /// it is not zeroed either: it holds the defaults.
    /// </summary>
    public override ForcedAlignerSettings CloneEmpty()
    {
        return new ForcedAlignerSettings();
    }

    /// <summary>
    /// Because this override is sealed, derived classes cannot replace it, so the call from the
    /// constructor always runs this body. Calling it again later discards any values loaded or set
    /// before.
    /// </summary>
    public sealed override void SetDefaults()
    {
        // The default is written as a fraction of one (0.75) rather than as 75. The other Percent
        // defaults below, 0.02 and 0.8, follow the same form.
        this.ResourceUtilizationPercent = 0.75f;
        this.IsTranscriptionSearchBeginEnabled = false;
        // 600 seconds is 10 minutes.
        this.TranscriptionSearchBeginDuration = TimeSpan.FromSeconds(600);
        this.TranscriptionSearchBeginLineCount = 750;
        this.IsTranscriptionSearchEndEnabled = false;
        this.TranscriptionSearchEndDuration = TimeSpan.FromSeconds(600);
        // The end side uses the same 10-minute window as the begin side, but it gets fewer lines
        // (500 against 750).
        this.TranscriptionSearchEndLineCount = 500;
        // Kaldi
        this.MfccCount = 40;
        this.SpliceLeftRight = 3;
        this.IvectorPeriod = 10;
        this.GselectCount = 5;
        this.SearchBeamWidth = 15;
        this.LatticeRetentionBeamWidth = 6;
        this.MaxActivePathCount = 7000;
        this.PruneMinLineCount = 100;
        this.AudioSampleRate = 8000;
        // 0.2 seconds, that is 200 ms.
        this.TranscriptLineBeginPadding = TimeSpan.FromSeconds(0.2f);
        // This is stored separately from ResourceUtilizationPercent, and nothing in this class
        // ties one to the other.
        this.MaxThreadCount = 12;
        // Logging is on by default, with Gentle output included and Kaldi output left out.
        this.IsLoggingEnabled = true;
        this.LogGentle = true;
        this.LogKaldi = false;
        this.IsPruningEnabled = true;
        // This default comes from the minimum score of the High sync-quality band, so changing
        // that band's lower bound also moves this default.
        this.PruneBelowScore = TranscriptSyncQuality.High.GetMinScore();
        this.PruneBelowSynchedWordCount = 10;
        this.MaxParentheticalLineCount = 10;
        this.MaxSwearingInLineCount = 10;
        this.MaxStipulationsLineCount = 30;
        this.IgnoreAllCapsPrefixOccuringOnLinePercent = 0.02f;
        this.IgnoreFirstLineOccurringOnPagePercent = 0.8f;
        this.IgnoreFirstLineMinPageCount = 4;
        // Begin-side line limits are larger than their end-side counterparts: 600 against 400
        // here, and 5 against 3 for the marker search windows below.
        this.UnsynchBeginLineCountPenaltyThreshold = 600;
        this.UnsynchEndLineCountPenaltyThreshold = 400;
        this.SegmentBeginMarkerSearchWindowLineCount = 5;
        this.SegmentEndMarkerSearchWindowLineCount = 3;
        this.IsIntrasegmentInfillEnabled = true;
        this.IsIntersegmentInfillEnabled = true;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        // The base entries are registered first, and this class's entries are appended after them.
        base.FillSerializableFields(fields);

        // Each entry is keyed by nameof, so renaming a property also renames its entry. All 37
        // properties declared below are registered here, including IsInfillEnabled. A property
        // added later is left out unless a matching Add is written for it.
        fields
            .ForType<ForcedAlignerSettings>()
                .Add(nameof(ResourceUtilizationPercent) , settings => settings.ResourceUtilizationPercent , (settings , v) => settings.ResourceUtilizationPercent = v)
                .Add(nameof(IsTranscriptionSearchBeginEnabled) , settings => settings.IsTranscriptionSearchBeginEnabled , (settings , v) => settings.IsTranscriptionSearchBeginEnabled = v)
                .Add(nameof(TranscriptionSearchBeginDuration) , settings => settings.TranscriptionSearchBeginDuration , (settings , v) => settings.TranscriptionSearchBeginDuration = v)
                .Add(nameof(TranscriptionSearchBeginLineCount) , settings => settings.TranscriptionSearchBeginLineCount , (settings , v) => settings.TranscriptionSearchBeginLineCount = v)
                .Add(nameof(IsTranscriptionSearchEndEnabled) , settings => settings.IsTranscriptionSearchEndEnabled , (settings , v) => settings.IsTranscriptionSearchEndEnabled = v)
                .Add(nameof(TranscriptionSearchEndDuration) , settings => settings.TranscriptionSearchEndDuration , (settings , v) => settings.TranscriptionSearchEndDuration = v)
                .Add(nameof(TranscriptionSearchEndLineCount) , settings => settings.TranscriptionSearchEndLineCount , (settings , v) => settings.TranscriptionSearchEndLineCount = v)
                .Add(nameof(MaxThreadCount) , settings => settings.MaxThreadCount , (settings , v) => settings.MaxThreadCount = v)
                .Add(nameof(IsLoggingEnabled) , settings => settings.IsLoggingEnabled , (settings , v) => settings.IsLoggingEnabled = v)
                .Add(nameof(LogGentle) , settings => settings.LogGentle , (settings , v) => settings.LogGentle = v)
                .Add(nameof(LogKaldi) , settings => settings.LogKaldi , (settings , v) => settings.LogKaldi = v)
                .Add(nameof(MfccCount) , settings => settings.MfccCount , (settings , v) => settings.MfccCount = v)
                .Add(nameof(SpliceLeftRight) , settings => settings.SpliceLeftRight , (settings , v) => settings.SpliceLeftRight = v)
                .Add(nameof(IvectorPeriod) , settings => settings.IvectorPeriod , (settings , v) => settings.IvectorPeriod = v)
                .Add(nameof(GselectCount) , settings => settings.GselectCount , (settings , v) => settings.GselectCount = v)
                .Add(nameof(SearchBeamWidth) , settings => settings.SearchBeamWidth , (settings , v) => settings.SearchBeamWidth = v)
                .Add(nameof(LatticeRetentionBeamWidth) , settings => settings.LatticeRetentionBeamWidth , (settings , v) => settings.LatticeRetentionBeamWidth = v)
                .Add(nameof(MaxActivePathCount) , settings => settings.MaxActivePathCount , (settings , v) => settings.MaxActivePathCount = v)
                .Add(nameof(AudioSampleRate) , settings => settings.AudioSampleRate , (settings , v) => settings.AudioSampleRate = v)
                .Add(nameof(TranscriptLineBeginPadding) , settings => settings.TranscriptLineBeginPadding , (settings , v) => settings.TranscriptLineBeginPadding = v)
                .Add(nameof(IsInfillEnabled) , settings => settings.IsInfillEnabled , (settings , v) => settings.IsInfillEnabled = v)
                .Add(nameof(IsPruningEnabled) , settings => settings.IsPruningEnabled , (settings , v) => settings.IsPruningEnabled = v)
                .Add(nameof(PruneBelowScore) , settings => settings.PruneBelowScore , (settings , v) => settings.PruneBelowScore = v)
                .Add(nameof(PruneBelowSynchedWordCount) , settings => settings.PruneBelowSynchedWordCount , (settings , v) => settings.PruneBelowSynchedWordCount = v)
                .Add(nameof(PruneMinLineCount) , settings => settings.PruneMinLineCount , (settings , v) => settings.PruneMinLineCount = v)
                .Add(nameof(MaxParentheticalLineCount) , settings => settings.MaxParentheticalLineCount , (settings , v) => settings.MaxParentheticalLineCount = v)
                .Add(nameof(MaxSwearingInLineCount) , settings => settings.MaxSwearingInLineCount , (settings , v) => settings.MaxSwearingInLineCount = v)
                .Add(nameof(MaxStipulationsLineCount) , settings => settings.MaxStipulationsLineCount , (settings , v) => settings.MaxStipulationsLineCount = v)
                .Add(nameof(IgnoreAllCapsPrefixOccuringOnLinePercent) , settings => settings.IgnoreAllCapsPrefixOccuringOnLinePercent , (settings , v) => settings.IgnoreAllCapsPrefixOccuringOnLinePercent = v)
                .Add(nameof(IgnoreFirstLineOccurringOnPagePercent) , settings => settings.IgnoreFirstLineOccurringOnPagePercent , (settings , v) => settings.IgnoreFirstLineOccurringOnPagePercent = v)
                .Add(nameof(IgnoreFirstLineMinPageCount) , settings => settings.IgnoreFirstLineMinPageCount , (settings , v) => settings.IgnoreFirstLineMinPageCount = v)
                .Add(nameof(UnsynchBeginLineCountPenaltyThreshold) , settings => settings.UnsynchBeginLineCountPenaltyThreshold , (settings , v) => settings.UnsynchBeginLineCountPenaltyThreshold = v)
                .Add(nameof(UnsynchEndLineCountPenaltyThreshold) , settings => settings.UnsynchEndLineCountPenaltyThreshold , (settings , v) => settings.UnsynchEndLineCountPenaltyThreshold = v)
                .Add(nameof(SegmentBeginMarkerSearchWindowLineCount) , settings => settings.SegmentBeginMarkerSearchWindowLineCount , (settings , v) => settings.SegmentBeginMarkerSearchWindowLineCount = v)
                .Add(nameof(SegmentEndMarkerSearchWindowLineCount) , settings => settings.SegmentEndMarkerSearchWindowLineCount , (settings , v) => settings.SegmentEndMarkerSearchWindowLineCount = v)
                .Add(nameof(IsIntrasegmentInfillEnabled) , settings => settings.IsIntrasegmentInfillEnabled , (settings , v) => settings.IsIntrasegmentInfillEnabled = v)
                .Add(nameof(IsIntersegmentInfillEnabled) , settings => settings.IsIntersegmentInfillEnabled , (settings , v) => settings.IsIntersegmentInfillEnabled = v);
    }

    /// <summary>
    /// This and every property below are plain auto-properties with no range checks, so zero,
    /// negative or out-of-range values are stored exactly as given.
    /// </summary>
    public int MaxThreadCount { get; set; }

    public float ResourceUtilizationPercent { get; set; }

    public bool IsTranscriptionSearchBeginEnabled { get; set; }

    public TimeSpan TranscriptionSearchBeginDuration { get; set; }

    public int TranscriptionSearchBeginLineCount { get; set; }

    public bool IsTranscriptionSearchEndEnabled { get; set; }

    public TimeSpan TranscriptionSearchEndDuration { get; set; }

    public int TranscriptionSearchEndLineCount { get; set; }

    public bool IsLoggingEnabled { get; set; }

    public bool LogGentle { get; set; }

    public bool LogKaldi { get; set; }

    public int MfccCount { get; set; }

    public int SpliceLeftRight { get; set; }

    public int IvectorPeriod { get; set; }

    public int GselectCount { get; set; }

    public int SearchBeamWidth { get; set; }

    public int LatticeRetentionBeamWidth { get; set; }

    public int MaxActivePathCount { get; set; }

    /// <summary>
    /// This property is registered for serialization but not assigned in SetDefaults. A new
    /// instance therefore holds false here, while the two segment infill flags start true.
    /// </summary>
    public bool IsInfillEnabled { get; set; }

    public bool IsPruningEnabled { get; set; }

    public float PruneBelowScore { get; set; }

    public int PruneBelowSynchedWordCount { get; set; }

    public int PruneMinLineCount { get; set; }

    public int AudioSampleRate { get; set; }

    public TimeSpan TranscriptLineBeginPadding { get; set; }

    public int MaxParentheticalLineCount { get; set; }

    public int MaxSwearingInLineCount { get; set; }

    public int MaxStipulationsLineCount { get; set; }

    public float IgnoreAllCapsPrefixOccuringOnLinePercent { get; set; }

    public float IgnoreFirstLineOccurringOnPagePercent { get; set; }

    public int IgnoreFirstLineMinPageCount { get; set; }

    public int UnsynchBeginLineCountPenaltyThreshold { get; set; }


    public int UnsynchEndLineCountPenaltyThreshold { get; set; }


    public int SegmentBeginMarkerSearchWindowLineCount { get; set; }

    public int SegmentEndMarkerSearchWindowLineCount { get; set; }

    public bool IsIntrasegmentInfillEnabled { get; set; }

    public bool IsIntersegmentInfillEnabled { get; set; }
}
