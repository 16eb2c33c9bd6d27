using System;

namespace OblaRo.Properties
{
    /// <summary>
    /// Build time and date information for OblaRo.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// These are constants, so their values are compiled into referencing assemblies, which
        /// must be rebuilt to pick up new values.
        /// </summary>
        public const int BuildYear  = 2024;
        public const int BuildMonth = 10;
        public const int BuildDay = 11;
        public const int BuildHour = 11;
        public const int BuildMinute = 08;
        public const int BuildSecond = 20;
    
        /// <summary>
        /// Build date and time with local timezone.
        /// </summary>
        public static DateTime DateTime => new DateTime(BuildYear, BuildMonth, BuildDay, BuildHour, BuildMinute, BuildSecond);
    }
}
