/*
 * Holds one fixed build timestamp and exposes its parts as read-only static properties, along with
 * a debug flag. Every Build* property reads the same stored value, so the parts always describe
 * one moment.
 */
using System;

namespace OblaRo
{
	/// <summary>
	/// OblaRo source build information.
	/// </summary>
	public static class BuildInfo
	{
		private static DateTime _dateTime = new DateTime(2026, 07, 12, 11, 55, 31);
		public static DateTime DateTime { get { return _dateTime; } }

		public static int BuildYear { get { return _dateTime.Year; } }
		public static int BuildMonth { get { return _dateTime.Month; } }
		public static int BuildDay { get { return _dateTime.Day; } }
		public static int BuildHour { get { return _dateTime.Hour; } }
		public static int BuildMinute { get { return _dateTime.Minute; } }
		public static int BuildSecond { get { return _dateTime.Second; } }

		/// <summary>
		/// Startup passes the inverse of this flag as the public setting, so with false here the
		/// app initialises as public.
		/// </summary>
		public static readonly bool IsDebug = false;
	}
}
