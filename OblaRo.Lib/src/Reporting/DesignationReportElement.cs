/*
 * Empty base type for the designation report elements; it adds nothing to ReportElement.
 */
namespace OblaRo.Reporting
{
    public class DesignationReportElement : ReportElement
    {
    }
}
