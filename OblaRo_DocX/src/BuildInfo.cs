/*
 * Holds a fixed build timestamp and a debug flag as static values; each Build* property returns
 * one component of the single stored DateTime.
 */
using System;



namespace OblaRo 
{
  public static class BuildInfo
  {
    private static DateTime _dateTime = new DateTime( 2026, 07, 12, 11, 55, 23 );
    public static DateTime DateTime { get { return _dateTime; } }
    public static int BuildYear { get { return _dateTime.Year; } }
    public static int BuildMonth { get { return _dateTime.Month; } }
    public static int BuildDay { get { return _dateTime.Day; } }
    public static int BuildHour { get { return _dateTime.Hour; } }
    public static int BuildMinute { get { return _dateTime.Minute; } }
    public static int BuildSecond { get { return _dateTime.Second; } }
    /// <summary>
    /// Being static readonly rather than const, callers read this value at run time instead of
    /// compiling a copy into their own assemblies.
    /// </summary>
    public static readonly bool IsDebug = false;
  }
}
