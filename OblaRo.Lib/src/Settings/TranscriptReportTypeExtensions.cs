/*
 * Tells whether a report type is Condensed or CondensedVertical.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Settings;

public static class TranscriptReportTypeExtensions
{
  public static bool IsCondensed(this TranscriptReportType t)
  {
    return t.EqualsAny(TranscriptReportType.Condensed, TranscriptReportType.CondensedVertical);
  }
}
