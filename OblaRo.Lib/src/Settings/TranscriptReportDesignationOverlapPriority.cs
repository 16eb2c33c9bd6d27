/*
 * Three overlap priority choices, with Default as the zero value.
 */
namespace OblaRo.Settings;

public enum TranscriptReportDesignationOverlapPriority
{
    Default           = 0,
    SceneDisplayOrder = 1,
    HighlighterId     = 2,
}
