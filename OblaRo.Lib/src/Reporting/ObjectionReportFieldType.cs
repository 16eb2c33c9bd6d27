/*
 * Field kinds in an objection report, mostly paired as an item and its page-line range.
 */
namespace OblaRo.Reporting;

public enum ObjectionReportFieldType
{
    ObjectionToPgLnRange,
    Objection,

    Response,
    ResponseToPgLnRange,

    Ruling,
    RulingOnPgLnRange,

    CounterToPgLnRange,
    Counter,
}
