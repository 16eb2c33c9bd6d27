/*
 * A legacy report built from an XML path that adds nothing to LegacyReport.
 */
namespace OblaRo.Reporting
{
    public class LegacyDesignationReport : LegacyReport
    {
        public LegacyDesignationReport(string xmlPath)
            : base(xmlPath)
        {
        }
    }
}
