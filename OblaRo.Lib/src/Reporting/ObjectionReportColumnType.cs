/*
 * Column kinds in an objection report; Designations is 0, the default.
 */
namespace OblaRo.Reporting;

public enum ObjectionReportColumnType
{
    Designations,
    Counters,
    Objections,
    Responses,
    Rulings
}
