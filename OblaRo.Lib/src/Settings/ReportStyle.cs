/*
 * Report styles, where Standard is 0 and thus the default.
 */
namespace OblaRo.Settings
{
    public enum ReportStyle
    {
        Standard = 0,
        Legacy = 1
    }
}
