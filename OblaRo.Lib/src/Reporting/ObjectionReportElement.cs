/*
 * Empty ReportElement subtype that the objection report elements derive from.
 */
namespace OblaRo.Reporting;

public class ObjectionReportElement : ReportElement { }
