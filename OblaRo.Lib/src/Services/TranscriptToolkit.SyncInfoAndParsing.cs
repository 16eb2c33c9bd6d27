/*
 * Static helpers for transcript work. One scores how fully a span of transcript lines has been
 * synced to video. The others parse text: Q/A line prefixes, "seconds.fraction" times, personal
 * names and loosely formatted dates, plus a search for a media name not yet used in a repository.
 * The only shared state is the two read-only prefix arrays. Name handling builds on
 * SplitToFirstLastName. GetDeponentNameAndDate depends on TryParseTranscriptDate, which uses
 * IsTimeOnly to tell a bare time from a date.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        /// <summary>
        /// Each prefix is combined with each separator and then a trailing space, so the candidates
        /// are tried in the order "Q. ", "Q: ", "Q  ", then "A. ", "A: ", "A  ".
        /// </summary>
        private static readonly char[] Prefixes = ['Q', 'A'];
        private static readonly char[] PrefixSeparators = ['.', ':', ' '];

        #region Public methods

        /// <summary>
        /// Attempts to get transcript synchronization info for the given page line range.
        /// Returns a value indicating if successful and the resulting info.
        /// </summary>
        public static bool TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ForcedAlignerSettings settings, out TranscriptSyncInfo? syncInfo)
        {
            // Positions of the requested range's ends in allLines; they bound the search for the
            // outermost synched lines.
            int rb = allLines.FindLineIndex(pageLineRange.Begin);
            int re = allLines.FindLineIndex(pageLineRange.End);
            // First synched line at or after the range begin; this search is not limited by re.
            ITranscriptLineViewModel? synchedRangeBeginLine = allLines.Skip(rb).FirstOrDefault(i => i.SyncInfo.IsSynched);
            // Last synched line inside rb..re inclusive, found by reversing that slice.
            ITranscriptLineViewModel? synchedRangeEndLine = allLines.Skip(rb).Take(re - rb + 1).Reverse().FirstOrDefault(i => i.SyncInfo.IsSynched);
            
            // With no synched line to anchor either end, no info can be built and the out value is
            // null.
            if (synchedRangeBeginLine == null || synchedRangeEndLine == null)
            {
                syncInfo = null;
                return false;
            }

            // Total runtime of all segments; DefaultIfEmpty supplies one zero TimeSpan, so an
            // empty segment list sums to zero.
            var allSegmentsRuntime = allSegments.Select(s => s.Duration).DefaultIfEmpty().Sum()!;
            // Media seconds per second of sync work: 3600 s of segments synced in 120 s gives 30.
            // A zero syncRuntime gives Infinity or NaN in double arithmetic rather than an
            // exception.
            double syncRate = allSegmentsRuntime.TotalSeconds / syncRuntime.TotalSeconds;
            int synchBeginLineIndex = synchedRangeBeginLine.LineIndex;
            int synchEndLineIndex = synchedRangeEndLine.LineIndex;
            PageLineRange synchedTranscriptRange = synchedRangeBeginLine.Item.PageLine.To(synchedRangeEndLine.Item.PageLine);

            // A line's absolute video time is the summed durations of all segments with a lower
            // BarcodeId plus the line's offset within its own segment. With earlier segments of
            // 600 s and 900 s and a line at 30 s, the begin is 1530 s.
            var timeBegin = allSegments.Where(s => s.Item.BarcodeId < synchedRangeBeginLine.SyncInfo.SegmentBarcodeId).Select(s => s.Duration).DefaultIfEmpty().Sum()! + synchedRangeBeginLine.SyncInfo.VideoTimeRange.Begin;
            var timeEnd = allSegments.Where(s => s.Item.BarcodeId < synchedRangeEndLine.SyncInfo.SegmentBarcodeId).Select(s => s.Duration).DefaultIfEmpty().Sum()! + synchedRangeEndLine.SyncInfo.VideoTimeRange.End;
            TimeRange synchedVideoRange = timeBegin.To(timeEnd);

            // Compute stats and score
            var lr = allLines.TakeRange(synchBeginLineIndex.To(synchEndLineIndex));
            // Inaudible lines cannot be synced, so they are left out of the score's denominator.
            int synchableLineCountInRange = lr.Count(l => !l.SyncInfo.IsInaudible);
            int syncedLines = lr.Count(l => l.SyncInfo.IsSynched);

            // Tracks the longest run of unsynced, audible lines between the two anchors, and where
            // that run lies.
            int maxContiguousSkip = 0;
            var maxContiguousSkipRange = PageLineRange.Empty;
            PageLine curBegin = PageLine.Empty;
            int passedUnsynched = 0;
            int skippedLines = 0;

            int totalLineCount = allLines.Count;
            foreach (var l in lr)
            {
                // A synched or inaudible line ends the current run. Inaudible lines are neither
                // counted as skipped nor allowed to bridge two runs.
                if (l.SyncInfo.IsSynched || l.SyncInfo.IsInaudible)
                {
                    curBegin = PageLine.Empty;
                    passedUnsynched = 0;
                    continue;
                }

                PageLine curEnd = l.Item.PageLine;

                // An empty curBegin marks the first line of a new run.
                if (curBegin.IsEmpty)
                    curBegin = curEnd;

                skippedLines++;
                passedUnsynched++;

                // The strict comparison keeps the earliest run when two runs are equally long. For
                // S U U I U U U S the runs are 2 and 3 lines, giving a maximum of 3 and 5 skipped
                // lines.
                if (passedUnsynched > maxContiguousSkip)
                {
                    maxContiguousSkip = passedUnsynched;
                    maxContiguousSkipRange = new PageLineRange(curBegin, curEnd);
                }
            }

            // LineIndex is used as a zero-based position in allLines. Lines before the first
            // anchor and after the last one are the unsynced head and tail.
            int unsynchBeginLines = synchBeginLineIndex;
            int unsynchEndLines = totalLineCount - (synchEndLineIndex + 1);

            // Apply penalty
            float unsynchPenalty = 1.0f;
            // Number of head lines at or beyond the threshold. A threshold of 10 with 12 unsynced
            // head lines gives 3, and 8 head lines give 0.
            int beginOverThreshold = Math.Max(0, unsynchBeginLines - settings.UnsynchBeginLineCountPenaltyThreshold + 1);
            int endOverThreshold = Math.Max(0, unsynchEndLines - settings.UnsynchEndLineCountPenaltyThreshold + 1);
            if (beginOverThreshold > 0 || endOverThreshold > 0)
            {
                // Head and tail lines under their thresholds are removed from the base so they
                // cannot dilute the penalty. Example: 100 lines, 12 head lines, 0 tail lines, both
                // thresholds 10. The base is 100 - 9 - 0 = 91 and the penalty is (91 - 3) / 91,
                // about 0.967.
                int beginThreshold = Math.Min(unsynchBeginLines, settings.UnsynchBeginLineCountPenaltyThreshold - 1);
                int endThreshold = Math.Min(unsynchEndLines, settings.UnsynchEndLineCountPenaltyThreshold - 1);
                int totalUnsynchedCountBeforePenalty = totalLineCount - beginThreshold - endThreshold;
                unsynchPenalty = ((float)(totalUnsynchedCountBeforePenalty - beginOverThreshold - endOverThreshold) / (float)totalUnsynchedCountBeforePenalty).Constrain(0, 1);
            }

            // The synced share of audible lines between the anchors, scaled by the head/tail
            // penalty and then limited to 0..1.
            float score = (float)syncedLines / (float)synchableLineCountInRange * unsynchPenalty;
            score = score.Constrain(0, 1);

            // SynchableLinePercent is measured against the whole transcript, not the anchored
            // range. SynchedOn records local time.
            syncInfo = new TranscriptSyncInfo
            {
                SynchedBy = nameof(OblaRo),
                SynchedByVersion = Globals.Version.ToString(),
                SynchedOn = DateTime.Now,
                SynchedTranscriptRange = synchedTranscriptRange,
                SynchedVideoRange = synchedVideoRange,
                SynchRuntime = syncRuntime,
                SynchRate = (float)syncRate,
                
                SynchableLineCountInRange = synchableLineCountInRange,
                SynchedLineCount = syncedLines,
                TotalLineCount = totalLineCount,
                SynchableLinePercent = (float)synchableLineCountInRange / (float)totalLineCount,

                SkippedLineCount = skippedLines,
                MaxContiguousSkippedLineCount = maxContiguousSkip,
                MaxContiguousSkippedLineRange = maxContiguousSkipRange,
                UnsynchedBeginLineCount = unsynchBeginLines,
                UnsynchedEndLineCount = unsynchEndLines,

                Score = score
            };

            return true;
        }

        /// <summary>
        /// Returns false only for null input. Any other line succeeds, with an empty prefix when no
        /// Q/A marker is found. "  Q.  Where were you?" gives "Q" and "Where were you?", while
        /// "Q.Where" has no space after the separator and is returned whole.
        /// </summary>
        public static bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix)
        {
            prefix = string.Empty;
            textWithoutPrefix = string.Empty;

            if (transcriptLine == null)
                return false;

            transcriptLine = transcriptLine.TrimStart();
            // Lines of two characters or fewer cannot hold a three-character marker and go
            // straight to the fallback.
            if (transcriptLine.Length > 2)
            {
                foreach (var p in Prefixes)
                {
                    foreach (var s in PrefixSeparators)
                    {
                        string prefixAndSeparator = $"{p}{s} ";
                        if (transcriptLine.StartsWith(prefixAndSeparator))
                        {
                            prefix = p.ToString();
                            textWithoutPrefix = transcriptLine[prefixAndSeparator.Length..].TrimStart();
                            return true;
                        }
                    }
                }
            }

            // The fallback text is the line with only its leading whitespace removed.
            textWithoutPrefix = transcriptLine;
            return true;
        }

        /// <summary>
        /// Parses "seconds.fraction", the digits after the dot read as a decimal fraction of a
        /// second to the millisecond. So "5.5" gives 5.5 s. An unparsable fraction falls back to 0.
        /// </summary>
        public static bool TryParseSeconds(string time, out TimeSpan t)
        {
            t = default;

            if (string.IsNullOrEmpty(time))
                return false;

            // Only the first two dot-separated parts are read, so anything after a second dot is
            // ignored.
            var split = time.Split('.');
            if (split.Length == 0)
                return false;

            if (!int.TryParse(split[0], out int seconds))
                return false;

            int milliseconds = 0;
            // The fraction is padded or cut to three digits: "5.5" becomes 500 ms, and "5.1234"
            // becomes 123 ms, with the rest dropped.
            if (split.Length > 1 && !int.TryParse(split[1].PadRight(3, '0')[..3], out milliseconds))
                milliseconds = 0;

            t = new TimeSpan(0, 0, 0, seconds, milliseconds);
            return true;
        }

        /// <summary>
        /// Returns name itself if no repository record has it, ignoring case. Otherwise a counter
        /// is appended to a base name until the result is free.
        /// </summary>
        public static async Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo)
        {
            string searchName = name;

            // Get last number:
            int appendInteger = 1;
            // When BarcodeHelper.TryGetLastInteger succeeds, its base text becomes the search name
            // and its integer the starting counter. The cast to int wraps long values outside int
            // range.
            if (BarcodeHelper.TryGetLastInteger(name, out string barcodeBase, out long barcodeInteger))
            {
                searchName = barcodeBase;
                appendInteger = (int)barcodeInteger;
            }

            var media = new RecordList<IMediaRecord>();
            var opts = new FindMediaOptions { PartialMatches = media };

            // The lookup fills opts with exact and partial matches. All of them are the collision
            // set, read again on each loop pass.
            await repo.FindByName(searchName, opts);
            var rs = opts.ExactMatches.Concat(opts.PartialMatches);

            // Without a trailing integer the counter starts at 1, so a taken "Depo" is tried next
            // as "Depo 2", then "Depo 3", and so on.
            while(rs.Any(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
            {
                appendInteger++;
                name = searchName + " " + appendInteger;
            }

            return name;
        }

        /// <summary>
        /// Initials come out last-name first. "Mary Ann Lee" gives "LM", or "L.M." with afterEach
        /// ".". A single word "Lee" has no first name, so two letters of the last name are used:
        /// "LE".
        /// </summary>
        public static string GetLastFirstInitials(string name, string? afterEach = null, bool isLastNameFirst = false)
        {
            var split = SplitToFirstLastName(name, isLastNameFirst);
            afterEach ??= string.Empty;

            // split[0] is the first name; only letters and digits count toward its initial.
            var strL = new string(split[0].Where(c => char.IsLetterOrDigit(c)).ToArray());
            if (strL.Length > 0)
            {
                strL = strL[..1] + afterEach;
            }

            var strF = new string(split[1].Where(c => char.IsLetterOrDigit(c)).ToArray());
            if (strF.Length > 0)
            {
                // Two characters are taken only when the first name contributed nothing.
                int length = Math.Min(strL.Length == 0 ? 2 : 1, strF.Length);
                strF = strF[..length] + afterEach;
            }

            return (strF + strL).ToUpper();
        }

        /// <summary>
        /// "Mary Ann Lee" gives "M Lee". A single word gives just that word, because the final Trim
        /// drops the leading space.
        /// </summary>
        public static string GetFirstInitialLastName(string name, bool isLastNameFirst = false)
        {
            var split = SplitToFirstLastName(name, isLastNameFirst);
            string str = split[0].Trim(',', ' ');

            if (str.Length > 0)
            {
                str = str[..1];
            }

            return (str + " " + split[1]).Trim(' ');
        }

        /// <summary>
        /// Always returns a two-element array, [first, last]; blank input yields two empty strings.
        /// </summary>
        public static string[] SplitToFirstLastName(string name, bool isLastNameFirst = false)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return [string.Empty, string.Empty];
            }

            if (isLastNameFirst)
            {
                // "Lee, Mary Ann" gives ["Mary Ann", "Lee"]. Any further comma-separated parts are
                // rejoined into the first name.
                var split = name.Split(',');

                // Input with no separator is treated as a last name only.
                if (split.Length == 1)
                {
                    return [string.Empty, split[0].Trim(' ', ',')];
                }

                string first = string.Join(",", split.Skip(1)).Trim(' ', ',');
                string last = split[0].Trim(',', ' ');
                return [first, last];
            }
            else
            {
                // Splits on single spaces, so repeated spaces produce empty words.
                var split = name.Split(' ');

                if (split.Length == 1)
                {
                    return [string.Empty, split[0].Trim(' ', ',')];
                }

                // Every word except the final one becomes the first name, joined with a space,
                // e.g. "Mary Ann Lee" gives "Mary Ann" and "Lee".
                string first = string.Join(" ", split.Take(split.Length - 1)).Trim(' ', ',');
                string last = split.Last().Trim(',', ' ');
                return [first, last];
            }
        }

        /// <summary>
        /// Null parts become empty, and the outer Trim removes the separator left behind. For
        /// example, ("", "Lee", true) gives "Lee, " and returns "Lee".
        /// </summary>
        public static string JoinName(string firstName, string lastName, bool lastBeforeFirst = false)
        {
            if (lastBeforeFirst)
            {
                return $"{lastName?.Trim(',', ' ')}, {firstName?.Trim(',', ' ')}".Trim(',', ' ');
            }
            else
            {
                return $"{firstName?.Trim(',', ' ')} {lastName?.Trim(',', ' ')}".Trim(',', ' ');
            }
        }

        public static bool TryParseTranscriptDate(string str, out DateTime date)
        {
            // Convenience overload that discards the time/date flags.
            return TryParseTranscriptDate(str, out date, out _, out _);
        }

        public static bool TryParseTranscriptDate(string? str, out DateTime date, out bool hasTime, out bool hasDate)
        {
            date = DateTime.MinValue;
            hasTime = false;
            hasDate = false;

            if (str == null)
            {
                return false;
            }

            // A trailing bare meridiem letter is completed so the "tt" formats and general parsing
            // accept it: "3p" becomes "3pm" and "3 P" becomes "3 PM".
            if (str.EndsWith('a') || str.EndsWith('p'))
            {
                str += "m";
            }
            else if (str.EndsWith('A') || str.EndsWith('P'))
            {
                str += "M";
            }

            var dtfi = System.Globalization.CultureInfo.InvariantCulture;

            string[] formats = [

                // Common formats (month after day)
                "yyyyMMdd",             // "20230107"
                "yyyy-MM-dd",           // "2023-01-07"
                "yyyy/MM/dd",           // "2023/01/07"
                "yyyy.MM.dd",           // "2023.01.07"
                "yy-MM-dd",             // "23-01-07"
                "yy/MM/dd",             // "23/01/07"
                "yy.MM.dd",             // "23.01.07"

                "yyyy-M-d",             // "2023-1-7"
                "yyyy/M/d",             // "2023/1/7"
                "yyyy.M.d",             // "2023.1.7"
                "yy-M-d",               // "23-1-7"
                "yy/M/d",               // "23/1/7"
                "yy.M.d",               // "23.1.7"

                // Common formats (month before day)
                "MMddyyyy",             // "01072023"
                "MM-dd-yyyy",           // "01-07-2023"
                "MM/dd/yyyy",           // "01/07/2023"
                "MM.dd.yyyy",           // "01.07.2023"
                "MM-dd-yy",             // "01-07-23"
                "MM/dd/yy",             // "01/07/23"
                "MM.dd.yy",             // "01.07.23"

                "M-d-yyyy",             // "1-7-2023"
                "M/d/yyyy",             // "1/7/2023"
                "M.d.yyyy",             // "1.7.2023"
                "M-d-yy",               // "1-7-23"
                "M/d/yy",               // "1/7/23"
                "M.d.yy",               // "1.7.23"

                // Valid only with time (time only with no seconds)
                "MM/yyyy htt",          // "01/2023 3pm"
                "MM/yyyy h tt",         // "01/2023 3 pm"
                "MM/yy htt",            // "01/23 3pm"
                "MM/yy h tt",           // "01/23 3 pm"

                "M/yyyy htt",           // "11/2023 3pm"
                "M/yyyy h tt",          // "11/2023 3 pm"
                "M/yy htt",             // "11/23 3pm"
                "M/yy h tt",            // "11/23 3 pm"

                "MMM yyyy htt",         // "Jan 2023 3pm"
                "MMM yyyy h tt",        // "Jan 2023 3 pm"
                "MMM yy htt",           // "Jan 23 3pm"
                "MMM yy h tt"           // "Jan 23 3 pm"
            ];
            
            // The exact formats are tried first, with culture-invariant rules. Any result in year
            // 1 is rejected.
            bool success = DateTime.TryParseExact(str, formats, dtfi, System.Globalization.DateTimeStyles.None, out DateTime d) && d.Year >= 2;
            if (success)
            {
                date = d;
            }
            else
            {
                // If exact parsing fails, try general parsing
                success = DateTime.TryParse(str, dtfi, System.Globalization.DateTimeStyles.None, out d) && d.Year >= 2;

                if (success)
                {
                    date = d;
                }
            }

            if(success)
            {
                hasTime = date.HasTime();
                // hasDate is also cleared when the text itself is only a time, since the parsed
                // value carries a filled-in date in that case.
                hasDate = date.HasDate() && !IsTimeOnly(str);

                // When time ONLY is entered, DateTime tries to append today's date...
                // We can't have that, so we'll "erase" the day AND MONTH (month is needed for time parsing but not needed for display/save)
                if (!hasDate)
                {
                    date = new DateTime(1, 1, 1, date.Hour, date.Minute, date.Second);
                }

                return true;
            }
            else
            {
                // A failed parse always leaves date at MinValue and both flags false.
                date = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Checks if the given dateTime string is time-only with no date.
        /// </summary>
        private static bool IsTimeOnly(string dateTime)
        {
            // Lowercasing lets "PM" and "pm" take the same path.
            dateTime = dateTime.ToLower();
            bool containsTime = dateTime.Contains(':');

            // Some support for "3pm" or "3 pm", "3:45am", etc... but nothing less, it's too ambiguous
            if (dateTime.Length >= 3 && dateTime.Length <= 5 && !containsTime && char.IsDigit(dateTime[0]))
            {
                // Short forms such as "3pm", "11 pm" or "3-pm" are rewritten to "3:00 pm" style.
                // An hour part that is not an integer means "not time-only".
                if (dateTime.EndsWith("am") || dateTime.EndsWith("pm"))
                {
                    string type = dateTime[^2..];
                    string hourStr = dateTime[..^2].Trim([' ', '-', '_']);

                    if (!int.TryParse(hourStr, out var _))
                    {
                        return false;
                    }

                    dateTime = hourStr + ":00 " + type;
                }
            }

            // Text longer than nine characters, such as "10:30:15 pm", or text with no colon is
            // not treated as a bare time.
            if (dateTime.Length > 9 || !dateTime.Contains(':'))
            {
                return false;
            }

            var split = dateTime.Split(' ');

            // A single token with a colon, such as "15:45", counts as time-only.
            if (split.Length == 1)
            {
                return true;
            }

            int countTime = 0;

            foreach (var s in split)
            {
                if (s.Contains(':'))
                {
                    if (s.Any(c => char.IsDigit(c)))
                    {
                        countTime++;
                    }
                }
            }

            // Several tokens count only if exactly one holds a colon and a digit, as in "3:45 pm".
            return countTime == 1;
        }

        /// <summary>
        /// Splits a transcript title into a deponent name, a date and the title without its date.
        /// If the title is blank, the outputs stay empty or default, and nonDepoName is the input.
        /// </summary>
        public static void GetDeponentNameAndDate(string transcriptName, out string firstName, out string lastName, out string nonDepoName, out DateTime date)
        {
            firstName = string.Empty;
            lastName = string.Empty;
            nonDepoName = transcriptName;
            date = default;

            // These characters are stripped from the ends of the extracted names and of
            // nonDepoName.
            var split = " )([]-".ToCharArray();
            if (string.IsNullOrWhiteSpace(transcriptName))
            {
                return;
            }

            char[] splitChars = [' ', ','];
            var names = new List<string>();
            var dates = new List<DateTime>();
            string[] excluded = ["Dep", "Tr", "of"];
            string? dateStr = null;

            // Words are split on spaces and commas, so consecutive separators produce empty words,
            // which are skipped. The first date found is kept as date, but dateStr holds the text
            // of the last date-like word.
            foreach (var value in transcriptName.Split(splitChars))
            {
                if (TryParseTranscriptDate(value, out DateTime asDate))
                {
                    dates.Add(asDate);
                    dateStr = value;
                }
                else if (value.Length > 0 && !value.Any(c => char.IsDigit(c)) && !excluded.Contains(value.Trim('.'), StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(value);
                }
            }

            date = dates.FirstOrDefault();

            if (dateStr != null)
            {
                // Every occurrence of the date text is removed. "Lee, Jonathan 01-07-2023" leaves
                // "Lee, Jonathan".
                nonDepoName = transcriptName.Replace(dateStr, "").Trim(split);
            }

            // The two longest candidates, compared by length without dots, are taken as the name
            // pair. Ties keep their input order.
            string[] top2 = [.. names.OrderByDescending(n => n.Trim('.').Length).Take(2)];

            string? first = top2.FirstOrDefault();
            string? last = top2.Skip(1).FirstOrDefault();

            if (first != null && last != null)
            {
                int iFirst = transcriptName.IndexOf(first);
                int iSecond = transcriptName.IndexOf(last);

                if (iFirst >= 0 && iSecond >= 0 && iFirst != iSecond)
                {
                    int iComma = transcriptName.IndexOf(',');
                    bool lastNameFirst = iFirst < iSecond;
                    // Which of the two is the first name depends on whether the longer name comes
                    // first and whether a comma separates them. In "Lee, Jonathan", "Jonathan" is
                    // longer and later, and the comma lies between them, so firstName is
                    // "Jonathan" and lastName is "Lee". In "Jonathan Lee" the longer name is
                    // earlier with no comma between, which gives the same split.
                    bool commaIsBetween = iComma > Math.Min(iFirst, iSecond) && iComma < Math.Max(iFirst, iSecond);

                    if (lastNameFirst != commaIsBetween)
                    {
                        firstName = first.Trim(split);
                        lastName = last.Trim(split);
                    }
                    else
                    {
                        lastName = first.Trim(split);
                        firstName = last.Trim(split);
                    }

                    return;
                }
            }

            // With fewer than two candidates, or when both are found at the same position, input
            // order decides: the first candidate is the last name and the second is the first
            // name.
            lastName = names.FirstOrDefault()?.Trim(split) ?? string.Empty;
            firstName = names.Skip(1).FirstOrDefault()?.Trim(split) ?? string.Empty;
        }

        #endregion
    }
}
