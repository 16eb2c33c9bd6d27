using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TimeSpanQ = System.TimeSpan?;

namespace OblaRo.Extensions
{
  public static class TimeExtensions
  {
    public static TimeRange To(this TimeSpan begin, TimeSpan end)
    {
      return new TimeRange(begin, end);
    }

    public static TimeRange From(this TimeSpan end, TimeSpan begin)
    {
      return new TimeRange(begin, end);
    }

    /// <summary>
    /// Rounds a timespan to a number of milliseconds
    /// </summary>
    /// <example>
    /// .. code-block::
    ///   A timespan of 967 milliseconds will round to 1000 with milliseconds == 500.
    ///   A timespan of 123456789 milliseconds will round to 123456000 with milliseconds = 1000
    /// </example>
    /// <param name="ts">The TimeSpan to round</param>
    /// <param name="milliseconds">The precision of the rounding in milliseconds.</param>
    /// <returns>the rounded Timespan</returns>
    /// <remarks>
    /// Adapted from: https://stackoverflow.com/a/12996381
    /// </remarks>
    public static TimeSpan Round(this TimeSpan ts, long milliseconds)
    {
      // A zero precision would make the later modulo divide by zero, so the span is returned
      // unchanged.
      if (milliseconds == 0L)
      {
        return ts;
      }

      // A millisecond is 10,000 ticks, so the step is converted to ticks before any arithmetic; a
      // very large precision can overflow this product.
      long precisionTicks = TimeSpan.TicksPerMillisecond * milliseconds;
      // Adding half the precision with the sign of the value rounds halves away from zero, so
      // negative spans round symmetrically with positive ones.
      long l = ts.Ticks + (Math.Sign(ts.Ticks) * precisionTicks / 2L);
      // Subtracting the remainder truncates toward zero; with the half-step added this rounds to
      // the nearest step. Example: 967 ms at 500 ms gives 1217 ms before truncation, then 1000 ms.
      return TimeSpan.FromTicks(l - (l % precisionTicks));
    }

    /// <summary>
    /// Rounds Up the time to the nearest precision
    /// </summary>
    public static TimeSpan RoundUp(this TimeSpan ts, long milliseconds)
    {
      var rounded = ts.Round(milliseconds);
      // Round may have gone down; one step is added back so the result is never below the input.
      // Example: 1200 ms at 500 ms rounds to 1000, then becomes 1500.
      return rounded < ts ? rounded + TimeSpan.FromMilliseconds(milliseconds) : rounded;
    }

    /// <summary>
    /// Rounds Down the time to the nearest precision
    /// </summary>
    public static TimeSpan RoundDown(this TimeSpan ts, long milliseconds)
    {
      var rounded = ts.Round(milliseconds);
      // Round may have gone up; one step is taken off so the result is never above the input.
      // Example: 1300 ms at 500 ms rounds to 1500, then becomes 1000.
      return rounded > ts ? rounded - TimeSpan.FromMilliseconds(milliseconds) : rounded;
    }

    /// <summary>
    /// Tests if the specified DateTime object occurred today.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the date is today</returns>
    public static bool IsToday(this DateTime? dt)
    {
      return dt is { } d && d.IsToday();
    }

    /// <summary>
    /// Tests if the specified DateTime object occurred yesterday.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the date is yesterday</returns>
    public static bool IsYesterday(this DateTime? dt)
    {
      return dt is { } d && d.IsYesterday();
    }

    /// <summary>
    /// Tests if the specified DateTime object occurred today.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the date is today</returns>
    public static bool IsToday(this DateTime dt)
    {
      return dt.Date == DateTime.Now.Date;
    }

    /// <summary>
    /// Tests if the specified DateTime object occurred yesterday.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the date is yesterday</returns>
    public static bool IsYesterday(this DateTime dt)
    {
      return dt.Date == DateTime.Now.Date.Subtract(TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Tests if the specified DateTime object has a Date portion.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the datetime has a date portion</returns>
    /// <remarks>
    /// If the Year is greater than 1 the datetime has a date component
    /// </remarks>
    public static bool HasDate(this DateTime? dt)
    {
      return dt is { } d && d.HasDate();
    }

    /// <summary>
    /// Tests if the specified DateTime object has a Time portion.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the datetime has a time portion</returns>
    /// <remarks>
    /// If the TimeOfDay is greater than zero the datetime has a time component
    /// </remarks>
    public static bool HasTime(this DateTime? dt)
    {
      return dt is { } d && d.HasTime();
    }

    public static string ToTranscriptDateString(this DateTime? dt)
    {
      return !dt.HasDate() ? string.Empty : ToTranscriptDateString(dt.Value);
    }

    public static string ToTranscriptTimeString(this DateTime? dt)
    {
      return !dt.HasTime() ? string.Empty : ToTranscriptTimeString(dt.Value);
    }

    public static string ToTranscriptDateTimeString(this DateTime? dt, bool friendly = false)
    {
      return !dt.HasValue ? string.Empty : ToTranscriptDateTimeString(dt.Value, friendly);
    }

    /// <summary>
    /// Tests if the specified DateTime object has a Date portion.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the datetime has a date portion</returns>
    /// <remarks>
    /// If the Year is greater than 1 the datetime has a date component
    /// </remarks>
    public static bool HasDate(this DateTime dt)
    {
      // Year 1 is taken to mean "no date", so a value holding only a time of day prints no date
      // part.
      return dt.Year > 1;
    }

    /// <summary>
    /// Tests if the specified DateTime object has a Time portion.
    /// </summary>
    /// <param name="dt">The datetime to test</param>
    /// <returns>True if the datetime has a time portion</returns>
    /// <remarks>
    /// If the TimeOfDay is greater than zero the datetime has a time component
    /// </remarks>
    public static bool HasTime(this DateTime dt)
    {
      // Exactly midnight counts as having no time, so a date at 00:00 prints without a time.
      return dt.TimeOfDay > TimeSpan.Zero;
    }

    public static string ToTranscriptDateString(this DateTime dt)
    {
      return dt.ToString("yyyy-MM-dd");
    }

    public static string ToTranscriptTimeString(this DateTime dt)
    {
      // Seconds are shown only when non-zero; the hour has no leading zero and the AM/PM
      // designator follows the current culture.
      return dt.Second > 0 ? dt.ToString("h:mm:ss tt") : dt.ToString("h:mm tt");
    }

    public static string ToTranscriptDateTimeString(this DateTime dt, bool friendly = false)
    {
      var retval = string.Empty;
      var hasdate = dt.HasDate();
      var hastime = dt.HasTime();

      if (hasdate)
      {
        if (friendly)
        {
          retval += dt.ToString("MMMM d, yyyy");
        }
        else
        {
          retval += dt.ToTranscriptDateString();
        }
      }

      if (hasdate && hastime)
      {
        if (friendly)
        {
          retval += " at ";
        }
        else
        {
          retval += " ";
        }
      }

      if (hastime)
      {
        var timeString = dt.ToTranscriptTimeString();
        // The friendly form lowercases the whole time string, which affects the AM/PM designator.
        retval += friendly ? timeString.ToLower() : timeString;
      }
      // Trim covers the case where only a time or only a date was written; with neither present
      // the result is empty.
      return retval.Trim();
    }

    /// <summary>
    /// Converts this DateTime to an <a href="https://en.wikipedia.org/wiki/ISO_8601">ISO 8601</a>
    /// format string.  The optional forceUtc parameter (default is false) forces the time to be
    /// converted to <a href="https://en.wikipedia.org/wiki/Coordinated_Universal_Time">UTC</a>
    /// DateTime value before applying the formatting.
    /// </summary>
    /// <param name="dateTime">The DateTime to convert</param>
    /// <param name="forceUtc">True if the DateTime should be forced to UTC time before formatting.</param>
    /// <returns>A string of the DateTime value in ISO 8601 format.</returns>
    public static string ToIso8601(this DateTime dateTime, bool forceUtc = false)
    {
      if (forceUtc && dateTime.Kind != DateTimeKind.Utc)
      {
        // Only non-UTC values are converted; a value of Unspecified kind is treated as local time
        // by ToUniversalTime.
        dateTime = dateTime.ToUniversalTime();
      }
      return dateTime.ToString("o");
    }

    public static TimeSpan Constrain(this TimeSpan t, TimeRange range)
    {
      return t.Constrain(range.Begin, range.End);
    }

    public static bool IsBetween(this TimeSpan t, TimeSpan beginInclusive, TimeSpan endInclusive)
    {
      return t >= beginInclusive && t <= endInclusive;
    }

    public static TimeSpan Sum(this IEnumerable<TimeSpan> t)
    {
      // DefaultIfEmpty makes an empty sequence sum to zero; summing through double seconds can
      // lose sub-tick precision.
      return TimeSpan.FromSeconds(t.Select(s => s.TotalSeconds).DefaultIfEmpty().Sum());
    }

    public static TimeSpan Sum(this IEnumerable<TimeSpanQ> t)
    {
      // Null entries count as zero.
      return TimeSpan.FromSeconds(t.Select(s => s.HasValue ? s.Value.TotalSeconds : 0d)
                                   .DefaultIfEmpty()
                                   .Sum());
    }

    public static TimeSpan Sum<T>(this IEnumerable<T> t, Func<T, TimeSpan> selector)
    {
      return t.Select(selector).Sum();
    }

    public static TimeSpan Sum<T>(this IEnumerable<T> t, Func<T, TimeSpanQ> selector)
    {
      return t.Select(selector).Sum();
    }

    public static TimeSpan Divide(this TimeSpan s, float divideBy)
    {
      // A divisor of zero gives an infinite or NaN result, which FromMilliseconds rejects with an
      // exception.
      return TimeSpan.FromMilliseconds(s.TotalMilliseconds / divideBy);
    }

    public static TimeSpan Multiply(this TimeSpan s, float multiplyBy)
    {
      return TimeSpan.FromMilliseconds(s.TotalMilliseconds * multiplyBy);
    }

    /// <summary>
    /// Constrains this duration to the min and max duration values
    /// </summary>
    /// <param name="d">The duration to constrain</param>
    /// <param name="min">The minimum value (presumably >= zero)</param>
    /// <param name="max">The maximum value (presumably > zero)</param>
    /// <returns></returns>
    public static TimeSpan Constrain(this TimeSpan d, TimeSpan min, TimeSpan max)
    {
      if (d < min)
        return min;
      // If min exceeds max, values below min return min and the rest return max.
      return d > max ? max : d;
    }

    /// <summary>
    /// Converts a TimeSpan into a duration string with optional digits precision
    /// </summary>
    /// <param name="s">The TimeSpan to convert</param>
    /// <param name="digitsPrecision">Precision described in decimals places (0 = seconds)</param>
    /// <param name="forcePrecision">If true, extra decimal precisions will be allowed
    /// even if the actual value is rounded down to be shorter</param>
    public static string ToDurationString(this TimeSpan s, int digitsPrecision = 0, bool forcePrecision = false)
    {
      string retval;
      try
      {
        // Rounding happens first so a carry such as 59.6 s at zero digits shows as the next whole
        // minute instead of 59 seconds.
        s = TimeSpan.FromSeconds(Math.Round(s.TotalSeconds, digitsPrecision));

        // Whole days are folded into the hour field, so 26 hours prints as 26:00:00 and the hour
        // field can be wider than two digits.
        retval = (s.Hours + (s.Days * 24)).ToString("00") + ":" + s.Minutes.ToString("00") +
                 ":" + s.Seconds.ToString("00");

        if (forcePrecision || (digitsPrecision > 0 && s.Milliseconds > 0))
        {
          // Invariant culture guarantees a '.' separator for the search below; with zero
          // milliseconds the string is "0", which has no dot and is kept whole.
          var precisionString = (s.Milliseconds / 1000.0).ToString(CultureInfo.InvariantCulture);

          var i = precisionString.IndexOf('.');
          if (i >= 0)
          {
            precisionString = precisionString.Substring(i + 1);
          }

          // The fraction is padded and then cut to exactly digitsPrecision characters. Example:
          // 0.5 s at 3 digits gives "500".
          while (precisionString.Length < digitsPrecision)
          {
            precisionString += "0";
          }

          // Milliseconds hold at most three fractional digits, so asking for more precision yields
          // trailing zeros, not finer detail.
          if (precisionString.Length > digitsPrecision)
          {
            precisionString = precisionString.Substring(0, digitsPrecision);
          }

          // With zero digits and forcePrecision the fraction is cut to empty, and no bare dot is
          // appended.
          if (!string.IsNullOrEmpty(precisionString))
            retval += "." + precisionString;
        }
      }
      catch
      {
        // Any formatting failure, such as a span too large for FromSeconds, falls back to plain
        // total seconds in the current culture.
        retval = s.TotalSeconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
      }

      return retval;
    }
  }
}
