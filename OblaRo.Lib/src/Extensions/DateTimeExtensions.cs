/*
 * Formats a DateTime as round-trip ("o") ISO 8601 text, first converting non-UTC values to UTC
 * when asked.
 */
using System;

namespace OblaRo.Extensions {
    public static class DateTimeExtensions {
        public static String ToIso8601(this DateTime dateTime, Boolean forceUtc = false) {
            if (forceUtc && dateTime.Kind != DateTimeKind.Utc)
                dateTime = dateTime.ToUniversalTime();

            return dateTime.ToString("o");
        }
    }
}
