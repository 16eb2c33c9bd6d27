/*
 * Three report layouts, numbered from Standard at zero.
 */
namespace OblaRo.Settings;

public enum TranscriptReportType
{
    Standard          = 0,
    Condensed         = 1,
    CondensedVertical = 2,
}
