/*
 * Exposes a fixed build timestamp and a debug flag as static values; each Build* property reads
 * one component of the same stored DateTime, so they always agree with each other and with
 * DateTime.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaRo;

/// <summary>
/// Provides static strings for version, build and time values.
/// </summary>
[ExcludeFromCodeCoverage]
public static class BuildInfo
{
#pragma warning disable CA1861
    /// <summary>
    /// The constructor is given no DateTimeKind, so the value is Unspecified; callers should not
    /// treat it as UTC or local time.
    /// </summary>
    private static DateTime _dateTime = new
            (
                year: 2026,
                month: 7,
                day: 12,
                hour: 11,
                minute: 55,
                second: 20
            );

    public static DateTime DateTime
    {
        get
        {
            return _dateTime;
        }
    }

    /// <summary>
    /// Fixed at false here; nothing in this class derives it from the build configuration.
    /// </summary>
    public static readonly bool IsDebug = false;

    public static int BuildYear
    {
        get
        {
            return _dateTime.Year;
        }
    }

    public static int BuildMonth
    {
        get
        {
            return _dateTime.Month;
        }
    }

    public static int BuildDay
    {
        get
        {
            return _dateTime.Day;
        }
    }

    public static int BuildHour
    {
        get
        {
            return _dateTime.Hour;
        }
    }

    public static int BuildMinute
    {
        get
        {
            return _dateTime.Minute;
        }
    }

    public static int BuildSecond
    {
        get
        {
            return _dateTime.Second;
        }
    }
#pragma warning restore CA1861
}
