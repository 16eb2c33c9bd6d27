using System.Collections.Concurrent;
using System.Globalization;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using TranscriptLine = OblaRo.Models.TranscriptLine;

namespace OblaRo.Transcripts;


/// <summary>
/// A group of utilities used by transcripts.  To prevent memory leaks, it is designed to be reused within the same context.  The goal is that it would be a singleton for each call stack
/// in a complex chain.
/// </summary>
public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
	/// <summary>
	/// These prefixes that indicate a line of text is a question or answer
	/// </summary>
	private static readonly char[] Prefixes = ['Q', 'A'];


	/// <summary>
	/// Characters that can directly follow the letter (such as Q. or A:)
	/// </summary>
	private static readonly char[] PrefixSeparators = ['.', ':', ' '];


	/// <summary>
	/// Tries to parse the given transcriptLine, using the rules below.  If valid, it returns the prefix and the
	/// transcript line without the prefix.  The rules:
	/// 1. There is a period, colon, or space directly following the prefix
	/// 2. There are more than two characters in the string (after any leading whitespace)
	/// </summary>
	public static bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix)
	{
		prefix = string.Empty;
		textWithoutPrefix = string.Empty;

		if (transcriptLine == null)
			return false;

		string temp = transcriptLine.TrimStart();
		if (temp.Length > 2)
		{
			foreach (char lead in Prefixes)
			foreach (char sep in PrefixSeparators)
			{
				// A prefix is the letter, a separator, then a space. "Q: Where" and "A. Yes"
				// match, but "Q.Where" does not. The three-character pattern is why the length
				// must exceed 2.
				string prefix2 = new string([lead, sep, ' ']);
				if (temp.StartsWith(prefix2))
				{
					prefix = lead.ToString();
					textWithoutPrefix = temp[prefix2.Length..].TrimStart();
					return true;
				}
			}
		}

		// Lines without a recognised prefix keep the trimmed text and an empty prefix.
		textWithoutPrefix = temp;
		return true;
	}


	/// <summary>
	/// Tries to parse a timestring in the form of 1.2 = 1 second and 200 milliseconds.  Returns false
	/// if the seconds is NaN or not specified, otherwise returns true if the milliseconds and decimal
	/// are not specified.
	/// </summary>
	/// <param name="time">The string to parse</param>
	/// <param name="t">The supplied timespan</param>
	/// <returns>True if succeeds, false if this is not a valid transcript timestring</returns>
	public static bool TryParseSeconds(string time, out TimeSpan t)
	{
		t = default;

		if (string.IsNullOrEmpty(time)) 
			return false;

		// split by the decimal
		string[] parts = time.Split('.') ?? [];
		if (parts.Length == 0)
			return false;

		if (!int.TryParse(parts[0], out int seconds))
			return false;

		int milliseconds = 0;
		// An unreadable fraction counts as zero, so "3.x" is 3 seconds.
		if (parts.Length > 1 && !int.TryParse(parts[1].PadRight(3, '0')[..3], out milliseconds))
			milliseconds = 0;

		// The fraction is read as a decimal fraction of a second: "1.2" is 1 s 200 ms and "1.25" is
		// 1 s 250 ms.
		t = new TimeSpan(0, 0, 0, seconds, milliseconds);
		return true;
	}



	/// <summary>
	/// Gets the next available deposition name by appending the last integer of the deposition name.  If none exists, it will append 1
	/// </summary>
	/// <param name="name">The name that, if the name already exists, will append a number</param>
	/// <param name="repo">The repo to check for </param>
	public static async Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo)
	{
		string searchName = name;

		// check to see if the deposition already exists
		int appendInteger = 1;
		// A trailing number becomes the counter's start, so the first retry is one above it. Names
		// without a number start retrying at 2.
		if (BarcodeHelper.TryGetLastInteger(name, out string before, out long integer))
		{
			searchName = before;
			appendInteger = (int)integer;
		}

		// find any depositions by that name
		FindMediaOptions opts = new() { PartialMatches = [] };
		// FindByName reports its results through opts, not through a return value.
		await repo.FindByName(searchName, opts);
		IEnumerable<IMediaRecord> foundRecords = opts.ExactMatches.Concat(opts.PartialMatches);
		// Candidates are checked case-insensitively against the records from this single search. A
		// name with no match is returned unchanged.
		while (foundRecords.Any(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
		{
			appendInteger++;
			name = searchName + " " + appendInteger;
		}

		return name;
	}


	/// <summary>
	/// Gets the last and first initials of the name
	/// </summary>
	/// <param name="name">the name to parse</param>
	/// <param name="afterEach">The string to put after each segment, if not specified, none</param>
	/// <param name="isLastNameFirst">If true, the last name is first</param>
	public static string GetLastFirstInitials(string name, string afterEach = null, bool isLastNameFirst = false)
	{
		string[] first_last = SplitToFirstLastName(name, isLastNameFirst);
		afterEach ??= string.Empty;
		// Element [0] is the first-name slot of SplitToFirstLastName. "John Smith" with afterEach
		// "." gives "S.J.".
		string lastInitial = new string(first_last[0].Where(c => char.IsLetterOrDigit(c)).ToArray());
		if (lastInitial.Length > 0)
			lastInitial = lastInitial[..1] + afterEach;

		string firstInitial = new string(first_last[1].Where(c => char.IsLetterOrDigit(c)).ToArray());
		if (firstInitial.Length > 0)
		{
			// When the first-name slot yields no letter, two letters are taken from the last name,
			// so "Smith" gives "SM".
			int take = lastInitial.Length == 0 ? 2 : 1;
			firstInitial = firstInitial[..Math.Min(take, firstInitial.Length)] + afterEach;
		}

		return (firstInitial + lastInitial).ToUpper();
	}


	/// <summary>
	/// Gets the first letter and the last name
	/// </summary>
	/// <param name="name">The name</param>
	/// <param name="isLastNameFirst">If true, the last name is first</param>
	public static string GetFirstInitialLastName(string name, bool isLastNameFirst = false)
	{
		string[] first_last = SplitToFirstLastName(name, isLastNameFirst);
		string firstInitial = first_last[0].Trim(' ', ',');
		if (firstInitial.Length > 0)
			firstInitial = firstInitial[0..1];

		// For a single-word name the initial is empty and the trim removes the leading space.
		// "Smith" stays "Smith".
		return (firstInitial + " " + first_last[1]).Trim(' ');
	}

	
	/// <summary>
	/// Splits the Last, First name to a clean set so that no commas or spaces will be common.  Extra whitespace is trimmed and removed.  If no last name
	/// is entered, all the text will be the first name
	/// </summary>
	/// <param name="name">The name</param>
	/// <param name="isLastNameFirst">If true, the last name is first</param>
	/// <returns>[0] = FIRST | [1] = LAST</returns>
	public static string[] SplitToFirstLastName(string name, bool isLastNameFirst = false)
	{
		if (string.IsNullOrWhiteSpace(name))
			return ["", ""];

		// format is Lastname, Firstname.  If no match, it's firstname Lastname
		if (isLastNameFirst)
		{
			string[] names = name.Split(',');
			// With no comma, the whole text goes in slot [1] and slot [0] is empty.
			if (names.Length == 1)
				return ["", names[0].Trim(' ', ',')];

			// Everything after the first comma is the first name. "Smith, John, Jr" gives first
			// "John, Jr" and last "Smith".
			string first = string.Join(",", names.Skip(1)).Trim(' ', ',');
			string last = names[0].Trim(',', ' ');

			return [first, last];
		}
		else
		{
			string[] names = name.Split(' ');
			string last = names.Last().Trim(',', ' ');
			if (names.Length == 1)
				return ["", names[0].Trim(' ', ',')];

			string first = string.Join(" ", names.Take(names.Length - 1)).Trim(' ', ',');
			return [first, last];
		}
	}


	/// <summary>
	/// Joins a first and last name with a comma and space if last before first, else as a space
	/// </summary>
	/// <param name="firstName">The first name</param>
	/// <param name="lastName">The last name</param>
	/// <param name="lastBeforeFirst">If the last name comes first</param>
	public static string JoinName(string firstName, string lastName, bool lastBeforeFirst = false)
	{
		// The outer Trim drops the dangling ", " or space when one part is null or empty.
		// JoinName("", "Smith", true) gives "Smith".
		string joined = lastBeforeFirst
		                	? $"{lastName?.Trim(',', ' ')}, {firstName?.Trim(',', ' ')}".Trim(',', ' ')
		                	: $"{firstName?.Trim(',', ' ')} {lastName?.Trim(',', ' ')}".Trim(',', ' ');

		return joined;
	}

	/// <summary>
	/// Tries to parse a date in the format of yyyyMMdd, yyyy-MM-dd, MMddyyyy, MM-dd-yyyy, or a related format
	/// </summary>
	/// <param name="str">The string to parse</param>
	/// <param name="date">The out value, only valid if the function returned true</param>
	/// <returns>True if successful, else false</returns>
	public static bool TryParseTranscriptDate(string str, out DateTime date)
	{
		return TryParseTranscriptDate(str, out date, out _, out _);
	}


	/// <summary>
	/// Tries to parse a date in the format of yyyyMMdd, yyyy-MM-dd, MMddyyyy, MM-dd-yyyy, or a related format
	/// </summary>
	/// <param name="str">The string to parse</param>
	/// <param name="date">The out value, only valid if the function returned true</param>
	/// <param name="hasTime">(out) True if the value has a time</param>
	/// <param name="hasDate">(out) True if the value has a date</param>
	/// <returns>True if successful, else false</returns>
	public static bool TryParseTranscriptDate(string str, 
	                                          out DateTime date, 
	                                          out bool hasTime,
	                                          out bool hasDate)
	{
		date = DateTime.MinValue;
		hasTime = false;
		hasDate = false;

		if (str == null)
			return false;

		// handle the time by verifying it has a or p at the end.  Then reformat it so it has "am", which should parse. Note that MEF puts A or P at the end sometimes
		if (str.EndsWith("a", StringComparison.Ordinal) || str.EndsWith("p", StringComparison.Ordinal))
			str += "m";
		else if (str.EndsWith("A", StringComparison.Ordinal) || str.EndsWith("P", StringComparison.Ordinal))
			str += "M";
		
		string[] formats = new[]
		{
			"yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd",
			"yy-MM-dd", "yy/MM/dd", "yy.MM.dd",
			"yyyy-M-d", "yyyy/M/d", "yyyy.M.d",
			"yy-M-d", "yy/M/d", "yy.M.d",
			"MMddyyyy", "MM-dd-yyyy", "MM/dd/yyyy", "MM.dd.yyyy",
			"MM-dd-yy", "MM/dd/yy", "MM.dd.yy",
			"M-d-yyyy", "M/d/yyyy", "M.d.yyyy",
			"M-d-yy", "M/d/yy", "M.d.yy",

			"MM/yyyy htt", "MM/yyyy h tt", "MM/yy htt", "MM/yy h tt",
			"M/yyyy htt", "M/yyyy h tt", "M/yy htt", "M/yy h tt",

			"MMM yyyy htt", "MMM yyyy h tt", "MMM yy htt", "MMM yy h tt"
		};

		// try to parse with each format
		// minimum value for a date is 01/01/0001
		bool success = DateTime.TryParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) && dt.Year >= 2;

		// Exact formats are tried first. The general invariant-culture parse is only the fallback,
		// and results in year 1 are rejected by both.
		if (success)
			date = dt;
		else
		{
			success = DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) && dt.Year >= 2;
			if (success)
				date = dt;
		}
		
		// if valid, return
		if (success)
		{
			hasTime = date.HasTime();
			// DateTime.TryParse fills in a date for a bare time, so IsTimeOnly on the text decides
			// whether a date was really given.
			hasDate = date.HasDate() && !IsTimeOnly(str);
			if (!hasDate)
				date = new DateTime(1, 1, 1, date.Hour, date.Minute, date.Second);
			return true;
		}

		date = DateTime.MinValue;
		return false;
	}


	/// <summary>
	/// Checks to see if there is a time only in the input string -- i.e. "07:45   PM"
	/// </summary>
	/// <param name="dateTime">The string to check</param>
	private static bool IsTimeOnly(string dateTime)
	{
		dateTime = dateTime.ToLower();
		bool hasColon = dateTime.Contains(':');
		// Short forms with no colon, such as "7pm" or "11am", are rewritten as "7:00 pm" so the
		// colon checks below can accept them. "1130pm" is six characters and is not rewritten.
		bool canAddColon = !hasColon && dateTime.Length >= 3 && dateTime.Length <= 5 && char.IsDigit(dateTime[0]);
		if (canAddColon && (dateTime.EndsWith("am") || dateTime.EndsWith("pm")))
		{
			string amPm = dateTime[^2..];
			string temp = dateTime[..^2].Trim(' ', '-', '_');
			if (!int.TryParse(temp, out _))
				return false;

			dateTime = temp + ":00 " + amPm;
		}

		// anything over 9 characters is probably a date or not a date only (like 7:45 AM)
		if (dateTime.Length > 9 || !dateTime.Contains(':'))
			return false;

		// A single colon-bearing part, such as "7:45", is a time only.
		string[] parts = dateTime.Split(' ');
		// a single part with a colon is a time only
		if (parts.Length == 1)
			return true;

		int count = 0;
		foreach (string part in parts)
		{
			if (part.Contains(':') && part.Any(c => char.IsDigit(c)))
				count++;
		}

		// Exactly one part may hold a colon and a digit, as in "7:45 pm".
		return count == 1;
	}


	/// <summary>
	/// Gets the deponent name and transcript date from the given transcript name.  This is how Transcripts are named by Odyssey.
	/// </summary>
	/// <param name="transcriptName">The name of the transcript from odyssey</param>
	/// <param name="transcriptDate">The date in the DTransciptDate field</param>
	/// <param name="firstName">The name of the person on the deposition</param>
	/// <param name="lastName">The name of the person on the deposition</param>
	/// <param name="nonDepoName">The full transcript name with the parsed date and seperators removed</param>
	/// <param name="date">The deposition date</param>
	public static void GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate, out string firstName, out string lastName, out string nonDepoName, out DateTime date)
	{
		firstName = string.Empty;
		lastName = string.Empty;
		nonDepoName = transcriptName;
		date = default;

		const string TRIMCHARS = " )([]-";
		
		if (string.IsNullOrWhiteSpace(transcriptName))
			return;

		const string SEPARATORS = ", ";

		List<string> names = [];
		List<DateTime?> dates = [];
		// Compared after trimming periods and ignoring case, so "dep." is excluded too.
		string[] NOT_NAMES = ["Dep", "Tr", "of"];
		string dateString = null;
		// Splitting on both comma and space leaves empty tokens after ", ". The length check below
		// skips them.
		foreach (string split in transcriptName.Split(SEPARATORS.ToCharArray()))
		{
			if (TryParseTranscriptDate(split, out DateTime parsedDate))
			{
				// A token that parses as a date only counts when no transcriptDate was supplied or
				// it equals that value exactly, including the time. Otherwise it still contains
				// digits and is kept out of the names.
				if (transcriptDate == null || transcriptDate == parsedDate)
				{
					dates.Add(parsedDate);
					dateString = split;
					continue;
				}
			}

			if (split.Length > 0)
			{
				// note that odyssey auto-deleted Dep from the name if it was in parenthesis with a space just before it or [Dep]
				// unfortunetly, it doesn't do this if there's no preceeding space before a (
				// adding tr for trials
				// adding of for names in the form "Deposition of ..."
				if (!split.Any(char.IsDigit) && !NOT_NAMES.Contains(split.Trim('.'), StringComparer.OrdinalIgnoreCase))
					names.Add(split);
			}
		}


		// With no accepted date token this yields null, so the supplied transcriptDate is used,
		// then default.
		DateTime? first = dates.FirstOrDefault();
		date = first ?? transcriptDate ?? default;
		if (dateString != null)
			nonDepoName = transcriptName.Replace(dateString, "").Trim(TRIMCHARS.ToCharArray());

		// first is first because it's odyssey's method
		// second option is to see if there's a comma in between
		var both = names.OrderByDescending(n => n.Trim('.').Length).Take(2).ToArray();
		string first1 = both.FirstOrDefault();
		string last1 = both.Skip(1).FirstOrDefault();

		if (first1 != null && last1 != null)
		{
			int index1 = transcriptName.IndexOf(first1);
			int index2 = transcriptName.IndexOf(last1);

			// if neither found or the same, error
			if (index1 >= 0 && index2 >= 0 && index1 != index2)
			{
				// if the lastname is first and firstname is second then swap in this order
				// this is the opposite of odyssey because the names don't seem to be unique
				// look for a comma
				int comma = transcriptName.IndexOf(',');
				bool firstNameIsFirst = index1 < index2; 

				// A comma between the two names means the title reads "Last, First", so the pair
				// is swapped. For "Smith, John 01-02-2024" the names are Smith at 0 and John at 7,
				// with the comma at 5, which gives lastName Smith and firstName John.
				bool isReversed = comma > Math.Min(index1, index2) && comma < Math.Max(index1, index2);
				if (firstNameIsFirst != isReversed)
				{
					firstName = first1.Trim(TRIMCHARS.ToCharArray());
					lastName = last1.Trim(TRIMCHARS.ToCharArray());
				}
				else
				{
					lastName = first1.Trim(TRIMCHARS.ToCharArray());
					firstName = last1.Trim(TRIMCHARS.ToCharArray());
				}

				return;
			}
		}
		
		// This runs when fewer than two names were found or both resolve to the same position. The
		// first name token is then taken as the last name.
		lastName = names.FirstOrDefault()?.Trim(TRIMCHARS.ToCharArray()) ?? string.Empty;
		firstName = names.Skip(1).FirstOrDefault()?.Trim(TRIMCHARS.ToCharArray()) ?? string.Empty;
	}
}
