/*
 * Designation report layouts, where Standard is 0 and so is the default value.
 */
namespace OblaRo.Settings
{
    public enum DesignationReportType
    {
        Standard = 0,
        Summary = 1
    }
}
