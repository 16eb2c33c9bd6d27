/*
 * Placement choices for designations in reports; TopAligned is 0, the default.
 */
namespace OblaRo.Reporting;

public enum DesignationPosition
{
    TopAligned,
    AtPageLine,
    AlternatingRows,
}
