namespace OblaRo.Reporting;

//NOTE: Element in the HTML/DOM model sense. A report element models an element of a report.
//If you build your report using report elements and their respective data models,
//when it's time to export your report, pass it into the export methods (there are multiple export formats supported).

/// <summary>Base class for report data elements.</summary>
public class ReportElement : ObservableObject { }
