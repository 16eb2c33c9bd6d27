/*
 * Read-only, serializable settings for aligning transcripts to audio. They cover resource and
 * thread limits, and how far the transcript search looks at the start and end by time and line
 * count. They also cover acoustic model parameters, beam widths, pruning thresholds, infill
 * switches, and limits on lines to skip or penalise.
 */
using System;

namespace OblaRo.Settings
{
    public interface IForcedAlignerSettings : ISerializable
    {
        float ResourceUtilizationPercent { get; }
        /// <summary>
        /// Each search edge has its own enable flag plus both a duration and a line count limit.
        /// </summary>
        bool IsTranscriptionSearchBeginEnabled { get; }
        TimeSpan TranscriptionSearchBeginDuration { get; }
        int TranscriptionSearchBeginLineCount { get; }
        bool IsTranscriptionSearchEndEnabled { get; }
        TimeSpan TranscriptionSearchEndDuration { get; }
        int TranscriptionSearchEndLineCount { get; }
        bool IsLoggingEnabled { get; }
        bool LogGentle { get; }
        bool LogKaldi { get; }
        int MfccCount { get; }
        int SpliceLeftRight { get; }
        int IvectorPeriod { get; }
        int GselectCount { get; }
        int SearchBeamWidth { get; }
        int LatticeRetentionBeamWidth { get; }
        int MaxActivePathCount { get; }
        /// <summary>
        /// Pruning has an enable flag and three thresholds: a score, a synced word count and a
        /// minimum line count.
        /// </summary>
        bool IsPruningEnabled { get; }
        float PruneBelowScore { get; }
        int PruneBelowSynchedWordCount { get; }
        int PruneMinLineCount { get; }
        int AudioSampleRate { get; }
        TimeSpan TranscriptLineBeginPadding { get; }
        int MaxParentheticalLineCount { get; }
        int MaxSwearingInLineCount { get; }
        int MaxStipulationsLineCount { get; }
        float IgnoreAllCapsPrefixOccuringOnLinePercent { get; }
        float IgnoreFirstLineOccurringOnPagePercent { get; }
        int IgnoreFirstLineMinPageCount { get; }
        int UnsynchBeginLineCountPenaltyThreshold { get; }
        int UnsynchEndLineCountPenaltyThreshold { get; }
        int MaxThreadCount { get; }
        bool IsIntrasegmentInfillEnabled { get; }
        bool IsIntersegmentInfillEnabled { get; }
        int SegmentBeginMarkerSearchWindowLineCount { get; }
        int SegmentEndMarkerSearchWindowLineCount { get; }
    }
}
