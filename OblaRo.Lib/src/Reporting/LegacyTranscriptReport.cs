/*
 * A legacy report built from an XML path that adds nothing to LegacyReport.
 */
namespace OblaRo.Reporting
{
    public class LegacyTranscriptReport : LegacyReport
    {
        public LegacyTranscriptReport(string xmlPath)
            : base(xmlPath)
        {
        }
    }
}
