/*
 * Captures one log entry: a message, optional details, a level, an aspect, a local timestamp, and
 * the calling member, file and line supplied by caller-info attributes. Before the details are
 * stored, the constructor cuts from each path in them the directory part that comes before a
 * "/OblaRo/" or "\OblaRo\" marker. ToString writes the fields separated by tabs, adding the
 * details and caller data in verbose mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Humanizer;
using OblaRo.Services;

namespace OblaRo.Models
{
	public class LogMessage
	{
		/// <summary>
		/// A shorthand with no details that forwards its own caller information, so the entry
		/// records the original caller.
		/// </summary>
		public LogMessage(string message, LogAspect feature, LogLevel level = LogLevel.Information, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
			: this( message, null, level, feature, memberName, sourceFilePath, sourceLineNumber )
		{ }

		public LogMessage(string message, string? details, LogLevel level, LogAspect feature, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
		{
			if(details is not null)
			{
				int i;
				bool wasReplaced;
				// Paths are cut repeatedly until no marker remains past the start of its path, so nested or
				// repeated markers are all shortened. A marker that already begins its path is left in place,
				// which ends the loop.
				while(true)
				{
					wasReplaced = false;

					i = details.LastIndexOf( _stripPrefix1 );
					// A marker at index 0 already begins the text and needs no cut.
					if(i > 0)
					{
						string shortened = ShortenPaths( details, _stripPrefix1, i );
						wasReplaced |= shortened != details;
						// For example, "C:/x/OblaRo/a.cs" becomes "/OblaRo/a.cs".
						details = shortened;
					}

					i = details.LastIndexOf( _stripPrefix2 );
					if (i > 0)
					{
						string shortened = ShortenPaths( details, _stripPrefix2, i );
						wasReplaced |= shortened != details;
						details = shortened;
					}

					if (wasReplaced is false)
						break;
				}
			}

			// Only the file name of the caller's path is kept, so directories never appear.
			if (sourceFilePath is not null)
				sourceFilePath = Path.GetFileName( sourceFilePath );

			this.Message = message;
			this.Details = details;
			this.DateTime = DateTime.Now;
			this.Aspect = feature;
			this.Level = level;
			this.MemberName = memberName;
			this.SourceFilePath = sourceFilePath;
			this.SourceLineNumber = sourceLineNumber;
		}

		#region ToString()

		public override string ToString()
		{
			return this.ToString( false, false );
		}

		public string ToString(bool verbose, bool excludeTimestamp = false)
		{
			var items = new List<string>
			{
				excludeTimestamp ? "" : this.DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
				this.Level.ToString(),
				this.Aspect.Humanize(),
				(string.IsNullOrWhiteSpace( this.Message ) ? string.Empty : this.Message),
			};

			if (verbose)
			{
				items.Add( (string.IsNullOrWhiteSpace( this.Details ) ? string.Empty : this.Details) );
				items.Add( (string.IsNullOrWhiteSpace( this.MemberName ) ? string.Empty : this.MemberName) );
				items.Add( (string.IsNullOrWhiteSpace( this.SourceFilePath ) ? string.Empty : this.SourceFilePath) );
				// Line numbers of 0 or less print as an empty column.
				items.Add( (this.SourceLineNumber <= 0 ? string.Empty : this.SourceLineNumber.ToString()) );
			}

			return string.Join( "\t", items );
		}

		#endregion

		/// <summary>
		/// Works backwards from the marker at i: it finds the whitespace before the marker, deletes
		/// everything from there up to the marker, then searches for the marker again before that
		/// cut. For example, "at C:\src\OblaRo\a.cs" with the backslash marker becomes "at
		/// \OblaRo\a.cs". A marker that already follows whitespace is left alone, but earlier
		/// markers are still processed.
		/// </summary>
		private static string ShortenPaths(string details, string marker, int i)
		{
			while (i > 0)
			{
				int start = details.LastIndexOfAny( new[] { ' ', '\t', '\r', '\n' }, i - 1 ) + 1;
				details = details[..start] + details[i..];
				// When the path started the text (start is 0), no earlier marker can remain, so
				// the loop ends.
				i = start > 0 ? details.LastIndexOf( marker, start - 1 ) : -1;
			}
			return details;
		}

		private static readonly string _stripPrefix1 = "/OblaRo/";
		private static readonly string _stripPrefix2 = @"\OblaRo\";

		public DateTime DateTime { get; }
		public string? Message { get; }
		public string? Details { get; }
		public string? MemberName { get; }
		public string? SourceFilePath { get; }
		public int SourceLineNumber { get; }
		public string Source
		{
			get
			{
				// Gives text such as "Load at Reader.cs:42" when a line number is known, and an
				// empty string otherwise.
				return (this.SourceLineNumber > 0) ? $"{this.MemberName} at {Path.GetFileName( this.SourceFilePath )}:{this.SourceLineNumber}" : string.Empty;
			}
		}

		public LogLevel Level { get; }

		public LogAspect Aspect { get; }
	}
}
