using System;

namespace OblaRo
{
    /// <summary>
    /// Natural build timestamp.
    /// </summary>
    public static class BuildInfo
    {        
        static DateTime _dateTime = new DateTime(2026, 7, 12, 11, 55, 14);
        public static DateTime DateTime => _dateTime;
        public static int BuildYear => _dateTime.Year;
        public static int BuildMonth => _dateTime.Month;
        public static int BuildDay => _dateTime.Day;
        public static int BuildHour => _dateTime.Hour;
        public static int BuildMinute => _dateTime.Minute;
        public static int BuildSecond => _dateTime.Second;        
        
        #if DEBUG
        public static readonly bool IsDebug = true;
        #else
        public static readonly bool IsDebug = false;
        #endif              
        
    }
}
