/*
 * Plain cover-page settings for a report; the date is kept as text.
 */
namespace OblaRo.Reporting;

public class ReportCoverPageOptions {

    public string Id { get; set; }

    public string Title { get; set; }
    public string Subtitle { get; set; }
    public bool IncludeCoverPage { get; set; }

    public string Date { get; set; }
}
