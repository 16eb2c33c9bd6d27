/*
 * Exposes one fixed build timestamp, split into its date and time parts, as static read-only
 * values, along with a debug flag.
 */
using System;

namespace OblaRo
{
    public static class BuildInfo
    {
        /// <summary>
        /// Every Build* property reads this one field, so changing it moves all of them together.
        /// </summary>
        private static DateTime _dateTime = new DateTime(2026, 07, 12, 11, 55, 30);

        public static DateTime DateTime => _dateTime;

        public static int BuildYear => _dateTime.Year;

        public static int BuildMonth => _dateTime.Month;

        public static int BuildDay => _dateTime.Day;

        public static int BuildHour => _dateTime.Hour;

        public static int BuildMinute => _dateTime.Minute;

        public static int BuildSecond => _dateTime.Second;

        public static readonly bool IsDebug = false;
    }
}
