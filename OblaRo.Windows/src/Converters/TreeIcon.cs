/*
 * Lists icon identifiers as an internal enum, with many names formed as variants of a base name,
 * such as Clip, ClipPause and ClipBeginEndTuned.
 */
namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// No values are set, so each member's number follows its declaration order, and inserting or
    /// reordering members shifts the numbers of every later one.
    /// </summary>
    enum TreeIcon
    {
        /// <summary>
        /// None is zero, so a default or unset TreeIcon reads as None.
        /// </summary>
        None,
        Audiovisual,
        AutoAdvanceOff,
        AutoAdvanceOn,
        Clip,
        ClipBeginEndTuned,
        ClipBeginTuned,
        ClipEndTuned,
        ClipPause,
        ClipPauseBeginEndTuned,
        ClipPauseBeginTuned,
        ClipPauseEndTuned,
        DesignationScript,
        Deposition,
        DepositionSegment,
        DepositionSegmentLayoutLocked,
        Designation,
        Document,
        Link,
        LinkTuned,
        TargetNotebook,
        Notebook,
        Page,
        PageJpg,
        PagePdf,
        MediaScript,
        TimelineScript,
        Treatment,
        TreatmentLayoutLocked,
        TreatmentSplit,
        TreatmentSplitLayoutLocked,
        TreatmentSplitClip,
        TreatmentSplitClipLayoutLocked,
        SuperscriptVideoFile,
        VideoFile
    }
}
