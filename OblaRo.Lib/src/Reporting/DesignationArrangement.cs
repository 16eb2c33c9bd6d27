/*
 * Ways designations can be arranged in a report; Stacked is 0, the default.
 */
namespace OblaRo.Reporting;

public enum DesignationArrangement
{
    Stacked,
    StackedOffset,
    Transcript
}
