/*
 * Imports a plain-text transcript whose lines carry page and line numbers as a single deposition
 * with one segment of line DTOs. Once the lines are loaded, inline timecodes and form feeds are
 * blanked, page ranges are found around lines numbered 10, and pages are numbered from the first
 * page label found. When no label turns up, the text is instead re-wrapped into pages sized from
 * transcript info gathered by a prompt. Each numbered line then becomes a TranscriptLineDto, and
 * unnumbered follow-on text is merged into the previous one. Completion confirms the name and
 * date, guessed from the file name and opening text, through the transcript toolkit, hands the
 * DTOs to DepositionMediaImport and can add the resulting depositions to a notebook; the protected
 * properties carry this state from the load step to completion.
 */
using Humanizer;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// State accumulates in instance properties such as Lines and LinesPerPage, and nothing here
    /// resets it, so one instance covers one file.
    /// </summary>
    public class TranscriptsTextImport : TextImport<TranscriptTextLine>
    {
        #region Fields

        /// <summary>
        /// Matches one of . : ? ! followed by three or more spaces; CleanText rewrites the run as
        /// exactly two spaces, so "Yes.     No" becomes "Yes.  No".
        /// </summary>
        public static readonly Regex TooManySpacesAfterPunctuation =
            new Regex(@"(?<punc>[\.:?!])(?<spaces> ){3,}");

        public static readonly Regex LineRegex =
            new Regex(@"^\W*(0*(?<page>\d+):)?0*(?<line>\d+)((?<padding>\s+)((?<prefix>Q|A)(\.|\s)\s+)?(?<text>.*))?$");

        /// <summary>
        /// Matches a whole line holding an optional p/pg/page word, other non-digits and an
        /// optional number, so "Page 003" yields "3"; a blank line also matches with an empty page
        /// group, which the int.TryParse in TryFindFirstPageNumber rejects.
        /// </summary>
        private static readonly Regex PageNoText =
            new Regex(@"^\s*(p|pg|page)*\D*\s*0*(?<page>\d*)\s*$");

        /// <summary>
        /// Finds a clock time such as 12:03:45 or 1:03:45.250 anywhere in the line; only the
        /// timecode group is later blanked.
        /// </summary>
        private static readonly Regex Timecode1 =
            new Regex(@"\W*(?<timecode>\d?\d:\d\d:\d\d(\.\d\d?\d?)?).*");

        private static readonly Regex Timecode2 =
            new Regex(@"^\s*(?<timecode>\d?\d:\d\d  )\s*\d.*");

        /// <summary>
        /// After "deposition", "examination", "interview" or "deposition upon oral examination" and
        /// then "of", takes a first name, an optional middle name and a last name, and needs a
        /// carriage return before that text line ends.
        /// </summary>
        private static readonly Regex DepoName =
            new Regex(@"((?i)deposition upon oral examination|deposition|examination|interview)\s+((?i)of:?)[.\s]*(?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+),?.*\r");
        /// <summary>
        /// Corporate-representative form: "deposition of [30(b)(6)] corporate representative for
        /// COMPANY" with an optional "(FIRST [MIDDLE] LAST)"; without the parenthesized name the
        /// first and last groups stay empty and SetNameAndDate passes over the match.
        /// </summary>
        private static readonly Regex DepoName30b6_v1 =
            new Regex(@"(?i)(deposition|examination|interview)\s+of:?[.\s]*(30\(b\)\(6\))?\s+?corporate\s+representative\s+for\s+(?<company>[\p{L}0-9\.,/\s]+)\s*(\((?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+)\))?");
        /// <summary>
        /// Matches "30(b)(6) deposition of COMPANY" ending a line, then "by FIRST [MIDDLE] LAST" on
        /// the next; the last group is optional here, but SetNameAndDate still requires both names
        /// to be non-blank.
        /// </summary>
        private static readonly Regex DepoName30b6_v2 =
            new Regex(@"(?i)30\(b\)\(6\)\s((?i)deposition|examination|interview)\s+((?i)of:?)[.\s]*(?<company>[\p{L}0-9\.,/ ]+)\r\s+((?i)by)\s+(?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+)?.*\r");

        /// <summary>
        /// Month name with the day before it ("5TH OF MARCH, 2019") or after it ("MARCH 5, 2019");
        /// the comma and a 19xx or 20xx year are required, the day is not.
        /// </summary>
        private static readonly Regex DepoDate =
            new Regex(@"((?<day1>\d\d?)( ?((?i)st|nd|rd|th)? ((?i)of )?))?(?<month>(?i)january|february|march|april|may|june|july|august|september|october|november|december)( (?<day2>\d\d?)( ?((?i)st|nd|rd|th))?)?(, (?<year>(19|20)\d\d))");

        /// <summary>
        /// File names like "2019-03-05 Dep. Tr. of Jane Q Doe.txt", where the date may use ".", "-"
        /// or no separator and the extension has three or four letters.
        /// </summary>
        private static readonly Regex DepoFilenameDateFirstLast =
            new Regex(@"(?<year>[0-9]{4})[\.-]{0,1}(?<month>[0-9]{2})[\.-]{0,1}(?<day>[0-9]{2}) Dep\. Tr\. of (?<first>[\p{L}\.\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+)\s*\.[\p{L}]{3,4}$");

        /// <summary>
        /// Same date prefix with the name written last-first, as in "20190305 Dep. Tr. of Doe,
        /// Jane.pdf".
        /// </summary>
        private static readonly Regex DepoFilenameDateLastFirst =
            new Regex(@"(?<year>[0-9]{4})[\.-]{0,1}(?<month>[0-9]{2})[\.-]{0,1}(?<day>[0-9]{2}) Dep\. Tr\. of (?<last>[\p{L}\.\-]+), (?<first>[\p{L}\-\.]+)( (?<middle>[\p{L}\.\-]+))?\s*\.[\p{L}]{3,4}$");

        #endregion

        #region Constructor

        /// <summary>
        /// No notebook is attached, so OnComplete skips the notebook step.
        /// </summary>
        public TranscriptsTextImport(string path, IImportContext importContext) : this(path, default, importContext) { }

        /// <summary>
        /// addToNotebook, when given, receives the imported depositions at the end of OnComplete.
        /// </summary>
        public TranscriptsTextImport(string path, Notebook? addToNotebook, IImportContext importContext) : base(path, importContext)
        {
            AddToNotebook = addToNotebook;
        }

        #endregion

        #region Notebook AddToNotebook

        private Notebook? AddToNotebook { get; }

        #endregion
        
        #region TranscriptTextLine PreviousImportedLine

        /// <summary>
        /// Last line that produced a new DTO in ImportLine; continuation lines do not replace it,
        /// so several follow-on lines with the same number all compare against it.
        /// </summary>
        protected TranscriptTextLine? PreviousImportedLine { get; set; }

        #endregion

        #region bool SuppressTranscriptInfoPromptOnComplete

        /// <summary>
        /// Set by ReflowLines after the user has already supplied transcript info, so OnComplete
        /// asks again only if needed.
        /// </summary>
        protected bool SuppressTranscriptInfoPromptOnComplete { get; set; }

        #endregion

        #region int LinesPerPage

        /// <summary>
        /// Zero until FindPages or ReflowLines sets it; OnLinesLoaded may lower it, ImportLine uses
        /// it to limit continuations, and OnComplete passes it to the toolkit and the
        /// DepositionDto.
        /// </summary>
        protected int LinesPerPage { get; set; }

        #endregion

        #region bool IsNonDepoTranscript

        /// <summary>
        /// True when the file name's name parts read "trial" or the toolkit answer says so;
        /// OnComplete passes it on as true or null, never false.
        /// </summary>
        protected bool IsNonDepoTranscript { get; set; }

        #endregion

        #region string? DeponentFirstName

        protected string? DeponentFirstName { get; set; }

        #endregion

        #region string? ...LastNameOrTranscriptName

        /// <summary>
        /// Holds the deponent's last name for depositions and the transcript name otherwise;
        /// ReflowLines and OnComplete choose between the two from IsNonDepoTranscript.
        /// </summary>
        protected string? DeponentLastNameOrTranscriptName { get; set; }

        #endregion

        #region DateTime? TranscriptDate

        /// <summary>
        /// Filled from the file name or the opening text, then replaced by the date the toolkit
        /// returns.
        /// </summary>
        protected DateTime? TranscriptDate { get; set; }

        #endregion

        #region List<Dto.TranscriptLineDto> Lines

        /// <summary>
        /// Transcript line DTOs in import order; OnComplete throws when it is empty and takes its
        /// first and last entries as the segment bounds.
        /// </summary>
        protected List<TranscriptLineDto> Lines { get; } = new List<TranscriptLineDto>();

        #endregion

        #region Task ImportLine(TranscriptTextLine line, IExecutionStatus status)

        /// <summary>
        /// Turns one loaded line into a TranscriptLineDto or merges it into the last one; the work
        /// is synchronous, so each path returns a completed task.
        /// </summary>
        protected override Task ImportLine(TranscriptTextLine line, IExecutionStatus status)
        {
            // Lines left without a page or line number, such as those outside every detected page
            // range, are skipped.
            if(!line.HasTranscriptPageLine)
            {
                return Task.CompletedTask;
            }

            // Blank lines are dropped, except ReflowLines' filler lines, which become DTOs with
            // empty text.
            if(line.IsEmpty && !line.IsIntentionallyLeftBlank)
            {
                return Task.CompletedTask;
            }

            // A line sharing the last imported line's number holds follow-on text, since
            // TryFindNextPageRange gives an unnumbered line the number of the one before it.
            if(PreviousImportedLine?.TranscriptLineNumber == line.TranscriptLineNumber)
            {
                // Continuations are dropped once the line number passes LinesPerPage; with
                // LinesPerPage at zero every continuation is dropped.
                if(LinesPerPage < line.TranscriptLineNumber)
                {
                    return Task.CompletedTask;
                }

                // Appends the trimmed raw text while the last DTO's text is shorter than 100
                // characters; a null text fails that check, and an empty one gets no separating
                // space, so "Yes" plus "  sir " gives "Yes sir".
                var lineDto = Lines.LastOrDefault();
                if(lineDto != null && lineDto.Text?.Length < 100)
                {
                    string space = lineDto.Text.Length > 0 ? " " : string.Empty;
                    lineDto.Text = lineDto.Text + space + line.Text.Trim();
                }

                return Task.CompletedTask;
            }

            // A numbered line whose text does not fit LineRegex, such as a reflowed piece without
            // a leading number, falls back to its whole cleaned text with no prefix.
            bool hasText = line.TryGetLineRegexText(out string text, out string prefix);
            if(!hasText)
            {
                return Task.CompletedTask;
            }

            // Lines without a video time start at 0 seconds and count as synched only when they
            // have both a time and visible text.
            double videoStart = line.TranscriptVideoTime?.TotalSeconds ?? 0;
            bool isVideoSynched = line.TranscriptVideoTime.HasValue && !string.IsNullOrWhiteSpace(text);
            var dto = new TranscriptLineDto
            {
                Page = line.TranscriptPageNumber,
                Line = line.TranscriptLineNumber,
                Prefix = prefix,
                Text = text,
                VideoId = 1,
                VideoStart = videoStart,
                IsSynched = isVideoSynched.ToYesNull()
            };

            Lines.Add(dto);
            // Only lines that produced a new DTO become the reference for continuation checks.
            PreviousImportedLine = line;

            return Task.CompletedTask;
        }

        #endregion

        #region async Task<IReadOnlyArray<TranscriptTextLine>> OnLinesLoaded(IReadOnlyArray<TranscriptTextLine> lines, IExecutionStatus status)

        /// <summary>
        /// Prepares the loaded lines before per-line import by cleaning them, finding page ranges,
        /// numbering pages, guessing name and date and measuring LinesPerPage; it returns the same
        /// array with numbers filled in, or a new reflowed array when no page label is found.
        /// </summary>
        protected override async Task<IReadOnlyArray<TranscriptTextLine>> OnLinesLoaded(IReadOnlyArray<TranscriptTextLine> lines, IExecutionStatus status)
        {
            CleanLines(lines);

            //Pages detected by page number regex
            var pages = FindPages(lines);

            // offset is the index of the range whose label was found, so earlier ranges are
            // numbered back from it: a label of 5 on the third range (index 2) gives pages 3, 4, 5
            // and onward.
            bool first = TryFindFirstPageNumber(lines, pages, out int firstPageNumber, out int offset);
            if(first)
            {
                // Math.Max keeps numbering at 1 or above when the label is smaller than its range
                // index; label 1 on index 2 would otherwise start at -1.
                int pageNumber = Math.Max(1, firstPageNumber - offset);

                foreach(var range in pages)
                {
                    // Only lines inside a range get a page number here; lines between ranges keep
                    // theirs, and ImportLine skips any whose number is 0.
                    for(int i = range.Begin; i <= range.End; ++i)
                    {
                        lines[i].TranscriptPageNumber = pageNumber;
                    }

                    ++pageNumber;
                }
            }
            else
            {
                // Without any page label, or without any range at all, the text is reflowed into
                // pages instead; that path sets name, date and LinesPerPage itself and skips the
                // measuring below.
                return await ReflowLines(lines);
            }

            SetNameAndDate(lines);

            //Determine lines per page by measuring page sizes
            int linesPerPage = LinesPerPage;
            // LinesPerPage ends up as the smallest highest line number over all numbered pages
            // except the last, which may end early.
            int lastPageNumber = lines.Max(l => l.TranscriptPageNumber);
            // Lines are grouped by page number; group 0 gathers lines outside every range.
            var zones =
                from l in lines
                group l by l.TranscriptPageNumber;
            foreach(var eachZone in zones)
            {
                int pageNumber = eachZone.Key;
                if(pageNumber == 0 || pageNumber == lastPageNumber)
                {
                    continue;
                }

                var maxLine =
                    (from eachLine in eachZone
                     select eachLine.TranscriptLineNumber).DefaultIfEmpty(LinesPerPage).Max();

                // Example: FindPages left 26 and the middle pages top out at 25, 25 and 24, so
                // LinesPerPage becomes 24, while a short last page ending at 12 is ignored.
                if(maxLine < linesPerPage)
                {
                    linesPerPage = maxLine;
                }
            }

            LinesPerPage = linesPerPage;

            return lines;
        }

        #endregion

        #region async Task<IReadOnlyArray<TranscriptTextLine>> OnComplete(IExecutionStatus status)

        /// <summary>
        /// Works from the DTOs gathered by ImportLine: confirms name, date and transcript kind
        /// through the toolkit, wraps all DTOs in one segment and imports it as a deposition.
        /// </summary>
        protected override async Task OnComplete(IExecutionStatus status)
        {
            if(Lines.Count == 0)
            {
                // An import that yielded no numbered lines fails with FileImportFormatException.
                throw new FileImportFormatException(this);
            }

            bool? isNonDepo = IsNonDepoTranscript ? true : null;
            // Only after ReflowLines has already prompted is the prompt limited to when it is
            // needed.
            var prompt = SuppressTranscriptInfoPromptOnComplete ? ShowUserPrompt.IfNeeded : ShowUserPrompt.Always;
            var transcriptInfo = await ImportContext.TranscriptToolkit.GetTranscriptInfo(DeponentFirstName,
                DeponentLastNameOrTranscriptName, TranscriptDate, default, isNonDepo, Path, LinesPerPage, prompt);
            // A null answer ends the import without inserting anything.
            if(transcriptInfo == null)
            {
                return;
            }

            //Finish imported transcript
            if(transcriptInfo.Value.IsNonDepoTranscript)
            {
                // The toolkit's answer decides the transcript kind and overrides the guessed name
                // fields to match it.
                DeponentLastNameOrTranscriptName = transcriptInfo.Value.TranscriptName;
                IsNonDepoTranscript = true;
            }
            else
            {
                DeponentFirstName = transcriptInfo.Value.DeponentFirstName;
                DeponentLastNameOrTranscriptName = transcriptInfo.Value.DeponentLastName;
                IsNonDepoTranscript = false;
            }

            TranscriptDate = transcriptInfo.Value.Date;

            string? transcriptTime = null;
            // Date and time become strings through the extension methods; the time string is only
            // set when HasTime reports a time of day.
            string transcriptDateText = TranscriptDate.ToTranscriptDateString();
            if(TranscriptDate.HasTime())
            {
                transcriptTime = TranscriptDate.ToTranscriptTimeString();
            }

            // First and last DTOs bound the single segment; the empty check above guarantees both
            // exist.
            var firstPageLine = new PageLine(Lines[0].Page, Lines[0].Line);
            var lastPageLine = new PageLine(Lines[^1].Page, Lines[^1].Line);

            // All lines go into one segment with Id 1.
            var segments = new[] { new DepositionSegmentDto {
                Id = 1,
                FirstPgLn = firstPageLine.PgLn,
                LastPgLn = lastPageLine.PgLn,
                TranscriptLines = Lines.ToArray() } };

            // The constructor receives IsNonDepoTranscript, and LinesPerPage here is the measured
            // or user-given value.
            var depositions = new DepositionDto(IsNonDepoTranscript)
            {
                Date = transcriptDateText,
                Time = transcriptTime,
                DepoFirstName = DeponentFirstName,
                DepoLastName = DeponentLastNameOrTranscriptName,
                LinesPerPage = LinesPerPage,
                Segments = segments
            }.AsReadOnlyArrayOf();

            var mediaImport = new DepositionMediaImport(depositions, this);
            await mediaImport.Import(status); //Executes the ViewModel database insert

            // Only Deposition models among the imported media are kept.
            var allDepoModels = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();
            
            //Add to existing notebook (once the new depos have been inserted and obtained corresponding Deposition models)
            if(AddToNotebook != null && allDepoModels.Count > 0)
            {
                await ImportContext.Repository.Write(w => w.InsertNotebooks(allDepoModels, AddToNotebook));
            }
        }

        /// <summary>
        /// Used when no page label is found: asks for transcript info up front, then wraps every
        /// line to the returned maximum length, numbers the result LinesPerPage lines to a page and
        /// pads the last page with blank filler lines.
        /// </summary>
        private async Task<IReadOnlyArray<TranscriptTextLine>> ReflowLines(IReadOnlyArray<TranscriptTextLine> lines)
        {
            // Name and date are guessed first so they can be passed to the toolkit.
            SetNameAndDate(lines);

            var transcriptInfo = await ImportContext.TranscriptToolkit.GetTranscriptInfo(DeponentFirstName,
                DeponentLastNameOrTranscriptName, TranscriptDate, default, true, Path, default, ShowUserPrompt.Always);

            if(transcriptInfo is null)
            {
                // A null answer aborts the import by throwing OperationCanceledException.
                throw new OperationCanceledException();
            }

            //Override transcript properties (caution: below only gets called during a particular import method)
            SuppressTranscriptInfoPromptOnComplete = true;
            IsNonDepoTranscript = transcriptInfo.Value.IsNonDepoTranscript;
            LinesPerPage = transcriptInfo.Value.LinesPerPage;
            TranscriptDate = transcriptInfo.Value.Date;

            if(IsNonDepoTranscript)
            {
                // Non-deposition transcripts keep no first name, and the last-name field holds the
                // transcript name.
                DeponentFirstName = null;
                DeponentLastNameOrTranscriptName = transcriptInfo.Value.TranscriptName;
            }
            else
            {
                DeponentFirstName = transcriptInfo.Value.DeponentFirstName;
                DeponentLastNameOrTranscriptName = transcriptInfo.Value.DeponentLastName;
            }

            var transcriptLines = new List<TranscriptTextLine>();

            int pageNumber = 0;
            int lineNumber = 0;
            int indexInDocument = -1;
            // Filler lines reuse the video time of the last loaded line.
            var videoTime = lines[^1].TranscriptVideoTime;

            //Reflow
            foreach(var eachLine in lines)
            {
                // Each source line may become several pieces; blank pieces are skipped and take no
                // line number.
                foreach(var eachNewLine in ReflowLine(eachLine, transcriptInfo.Value.MaxLineLength))
                {
                    if(eachNewLine.IsEmpty)
                    {
                        continue;
                    }

                    ++lineNumber;
                    ++indexInDocument;

                    if(lineNumber > transcriptInfo.Value.LinesPerPage)
                    {
                        lineNumber = 1;
                    }

                    eachNewLine.TranscriptLineNumber = lineNumber;
                    if(lineNumber == 1)
                    {
                        ++pageNumber;
                    }

                    eachNewLine.TranscriptPageNumber = pageNumber;
                    // Index counts kept lines from 0 in document order, and the filler continues
                    // the count.
                    eachNewLine.Index = indexInDocument;

                    transcriptLines.Add(eachNewLine);
                }
            }

            //Complete transcript with filler lines
            if(pageNumber == 0)
            {
                ++pageNumber;
            }

            while(lineNumber < LinesPerPage)
            {
                ++lineNumber;
                ++indexInDocument;
                transcriptLines.Add(new TranscriptTextLine
                {
                    Index = indexInDocument,
                    TranscriptVideoTime = videoTime,
                    TranscriptLineNumber = lineNumber,
                    TranscriptPageNumber = pageNumber,
                    Text = string.Empty,
                    IsIntentionallyLeftBlank = true
                });
            }

            lines = transcriptLines.AsReadOnlyArray();

            return lines;
        }

        /// <summary>
        /// Splits a line's trimmed text into pieces of at most maxLength characters, each carrying
        /// the source line's video time; a line that already fits is returned as is, untrimmed.
        /// With maxLength 10, "the quick brown fox" becomes "the quick" and "brown fox".
        /// </summary>
        private static IReadOnlyList<TranscriptTextLine> ReflowLine(TranscriptTextLine line, int maxLength)
        {
            string source = line.Text.Trim();
            if(source.Length <= maxLength)
            {
                return new[] { line };
            }

            var list = new List<TranscriptTextLine>();

            while(source.Length > maxLength)
            {
                int idx = FindBreak(source, maxLength);
                // No whitespace within reach forces a hard cut, so "abcdefghijkl" with maxLength 5
                // gives "abcde", "fghij" and "kl".
                if(idx <= 0)
                {
                    idx = maxLength; //No whitespace found
                }

                string textOnCurrentLine = source[..idx];
                list.Add(new TranscriptTextLine { Text = textOnCurrentLine.Trim(), TranscriptVideoTime = line.TranscriptVideoTime });

                // Trimming the rest drops the spaces left at the break.
                source = source[idx..].Trim();
            }

            if(source.Length > 0)
            {
                list.Add(new TranscriptTextLine { Text = source, TranscriptVideoTime = line.TranscriptVideoTime });
            }

            return list;
        }

        /// <summary>
        /// Scans back from index maxLength - 1 to 1 for whitespace and returns the position just
        /// after it, so the piece ends with the space, which the caller trims; index 0 is never
        /// checked and -1 means none was found. Callers pass text longer than maxLength, so
        /// t[maxLength - 1] is in range.
        /// </summary>
        private static int FindBreak(string t, int maxLength)
        {
            for(int i = maxLength - 1; i > 0; --i)
            {
                if(Char.IsWhiteSpace(t[i]))
                {
                    return i + 1;
                }
            }

            return -1;
        }

        #endregion

        #region IReadOnlyArray<RangeI> FindPages(IReadOnlyArray<TranscriptTextLine> lines)

        /// <summary>
        /// Collects page ranges one after another, each search starting just past the previous
        /// range's end, until TryFindNextPageRange finds no more.
        /// </summary>
        private IReadOnlyArray<RangeI> FindPages(IReadOnlyArray<TranscriptTextLine> lines)
        {
            var result = new List<RangeI>();

            //Find pages reliably
            int lineIndex = 0;
            while(true)
            {
                if(!TryFindNextPageRange(lines, lineIndex, out var pageRange))
                {
                    break;
                }

                //Determine (and revise) max lines per page
                var maxLine = 0;
                for(int i = pageRange.End; i >= pageRange.Begin; i--)
                {
                    var lineNumber = lines[i].TranscriptLineNumber;
                    if(lineNumber > 0)
                    {
                        maxLine = lineNumber;
                    }
                }

                // LinesPerPage takes the range's Length only while fewer than 15 ranges are
                // collected and the line number read exceeds the current value, so its starting 0
                // is replaced by the first range's Length.
                if(maxLine > LinesPerPage && result.Count < 15)
                {
                    LinesPerPage = pageRange.Length;
                }

                // Guard checks that each range ends past the search start, so the loop cannot
                // stall on the same range.
                Guard.IsTrue(pageRange.End > lineIndex, "didAdvance");
                result.Add(pageRange);

                lineIndex = pageRange.End + 1;
            }

            return result.AsReadOnlyArray();
        }

        #endregion

        #region void SetNameAndDate(IReadOnlyArray<TranscriptTextLine> lines)

        /// <summary>
        /// Guesses the deponent name and transcript date, trying the file name before the text of
        /// the first 75 non-empty lines; properties are written only for what is found, so earlier
        /// values survive a miss.
        /// </summary>
        private void SetNameAndDate(IReadOnlyArray<TranscriptTextLine> lines)
        {
            //Find deponent name and date
            bool deponentFound = false, dateFound = false;
            string filename = System.IO.Path.GetFileName(Path);
            // The toolkit's name parts serve here only for the "trial" check, which marks the
            // transcript as non-deposition; stored names come only from the regexes below.
            TranscriptToolkit.GetDeponentNameAndDate(System.IO.Path.GetFileNameWithoutExtension(Path), null, out string? first, out string? last, out _, out var date);
            if(first!.Equals("trial", StringComparison.OrdinalIgnoreCase) || last!.Equals("trial", StringComparison.OrdinalIgnoreCase))
            {
                IsNonDepoTranscript = true;
            }

            // Any year after 1900 counts as a date from the file name; the default DateTime, year
            // 1, does not.
            dateFound = date.Year > 1900; //If the date's year was found from the filename

            var builder = new System.Text.StringBuilder();
            string text;
            // Matching lines contribute their text without page, line and Q/A markers, other lines
            // are used whole, and everything is upper-cased.
            foreach(var eachLine in lines.Where(l => !l.IsEmpty).Take(75))
            {
                string prefix;
                if(eachLine.TryGetLineRegexText(out text, out prefix))
                {
                    if(!string.IsNullOrWhiteSpace(text))
                    {
                        builder.AppendLine(text.ToUpper());
                    }
                }
                else //If the line regex doesn't match, use the raw value.
                {
                    builder.AppendLine(eachLine.Text.ToUpper());
                }
            }

            text = builder.ToString();

            if(!deponentFound)
            {
                // File-name patterns come first, then the 30(b)(6) patterns, then the general one;
                // the first match with both names wins, and Titleize turns "DOE" into "Doe".
                foreach(var regex in new[] { DepoFilenameDateFirstLast, DepoFilenameDateLastFirst })
                {
                    var match = regex.Match(filename);
                    if(match.Success)
                    {
                        var firstMatch = match.Groups["first"].Value?.ToLower().Titleize();
                        var lastMatch = match.Groups["last"].Value?.ToLower().Titleize();
                        if(!string.IsNullOrWhiteSpace(firstMatch) && !string.IsNullOrWhiteSpace(lastMatch))
                        {
                            first = firstMatch;
                            last = lastMatch;
                            deponentFound = true;
                            break;
                        }
                    }
                }

                //Didn't find the name on the file name.  Try with the text.
                if(!deponentFound)
                {
                    foreach(var regex in new[] { DepoName30b6_v1, DepoName30b6_v2 })
                    {
                        var match = regex.Match(text);
                        if(match.Success)
                        {
                            var firstMatch = match.Groups["first"].Value?.ToLower().Titleize();
                            var lastMatch = match.Groups["last"].Value?.ToLower().Titleize();
                            if(!string.IsNullOrWhiteSpace(firstMatch) && !string.IsNullOrWhiteSpace(lastMatch))
                            {
                                first = firstMatch;
                                last = lastMatch;
                                deponentFound = true;
                                break;
                            }
                        }
                    }

                    if(!deponentFound)
                    {
                        //Last chance
                        var match = DepoName.Match(text);
                        if(match.Success)
                        {
                            var firstMatch = match.Groups["first"].Value?.ToLower().Titleize();
                            var lastMatch = match.Groups["last"].Value?.ToLower().Titleize();
                            
                            //Final false positive check
                            if(!String.IsNullOrWhiteSpace(firstMatch) &&
                                !String.IsNullOrWhiteSpace(lastMatch) &&
                                !(firstMatch.Equals("date", StringComparison.OrdinalIgnoreCase) || lastMatch.Equals("date", StringComparison.OrdinalIgnoreCase)) &&
                                !(firstMatch.Equals("taken", StringComparison.OrdinalIgnoreCase) || lastMatch.Equals("taken", StringComparison.OrdinalIgnoreCase)))
                            {
                                first = firstMatch;
                                last = lastMatch;
                                deponentFound = true;
                            }
                        }
                    }
                }
            }

            // The text is searched for a date only when the file name gave none.
            if(!dateFound)
            {
                //Find deposition date
                var dateMatch = DepoDate.Match(text);
                if(dateMatch.Success)
                {
                    if(int.TryParse(dateMatch.Groups["year"].Value, out int year))
                    {
                        string month = dateMatch.Groups["month"].Value;
                        if(!String.IsNullOrWhiteSpace(month))
                        {
                            // day2 is preferred over day1; with neither, day is 0 and the date is
                            // dropped, so "MARCH, 2019" yields nothing.
                            if(!int.TryParse(dateMatch.Groups["day2"].Value, out int day) &&
                                !int.TryParse(dateMatch.Groups["day1"].Value, out day))
                            {
                                day = 0;
                            }

                            if(day >= 1 && day <= 31)
                            {
                                // The parts are re-joined as "MARCH 5, 2019" and parsed with the
                                // current culture, which also rejects impossible days such as
                                // February 30.
                                if(DateTime.TryParse($"{month} {day}, {year}", out var parsedDate))
                                {
                                    dateFound = true;
                                    date = parsedDate;
                                }
                            }
                        }
                    }
                }
            }

            if(deponentFound)
            {
                DeponentFirstName = first;
                DeponentLastNameOrTranscriptName = last;
            }

            if(dateFound)
            {
                TranscriptDate = date;
            }
        }

        #endregion

        #region void CleanLines(IReadOnlyList<TranscriptTextLine> lines)

        /// <summary>
        /// Timecodes are blanked before form feeds become spaces.
        /// </summary>
        private static void CleanLines(IReadOnlyList<TranscriptTextLine> lines)
        {
            ReplaceInlineTimecodes(lines);
            ReplaceProblematicCharacters(lines);
        }

        /// <summary>
        /// Only the first timecode found per line is blanked, though string.Replace clears every
        /// copy of that exact text; Timecode2 is tried only when Timecode1 finds nothing.
        /// </summary>
        private static void ReplaceInlineTimecodes(IReadOnlyList<TranscriptTextLine> lines)
        {
            foreach(var eachLine in lines)
            {
                //Blank out any errant ("in-line") timecodes with spaces
                var text = eachLine.Text;
                var match = Timecode1.Match(text);
                if(match.Success)
                {
                    var timecode = match.Groups["timecode"].Value;
                    // Same-length spaces keep the remaining columns in place.
                    var spaces = new string(' ', timecode.Length);
                    eachLine.Text = text.Replace(timecode, spaces);
                }
                else
                {
                    match = Timecode2.Match(text);
                    if(match.Success)
                    {
                        var timecode = match.Groups["timecode"].Value;
                        var spaces = new string(' ', timecode.Length);
                        eachLine.Text = text.Replace(timecode, spaces);
                    }
                }
            }
        }

        private static void ReplaceProblematicCharacters(IReadOnlyList<TranscriptTextLine> lines)
        {
            foreach(var eachLine in lines)
            {
                // Form feed characters become spaces.
                eachLine.Text = eachLine.Text.Replace("\x0C", " ");
            }
        }

        #endregion

        #region bool TryFindFirstPageNumber(IReadOnlyArray<TranscriptTextLine> lines, IReadOnlyArray<RangeI> pageRanges, out int firstPageNumber, out int pageRangeIndex)

        /// <summary>
        /// Walks the ranges in order and returns the first page label found, together with that
        /// range's index. The range's first line is checked with LineRegex, so "3:1 ..." gives 3;
        /// failing that, up to five lines above the range, never reaching into the previous range,
        /// are checked with PageNoText.
        /// </summary>
        private static bool TryFindFirstPageNumber(IReadOnlyArray<TranscriptTextLine> lines, IReadOnlyArray<RangeI> pageRanges, out int firstPageNumber, out int pageRangeIndex)
        {
            const int maxLinesToBackTrace = 5;
            pageRangeIndex = -1;
            firstPageNumber = 0;

            if(lines.Count == 0 || pageRanges.Count == 0)
            {
                return false;
            }

            foreach(var eachRange in pageRanges)
            {
                ++pageRangeIndex;

                var line = lines[eachRange.Begin];

                int num;
                var match = line.TryGetLineRegexPageNumber(out num);
                if(match)
                {
                    firstPageNumber = num;
                    return true;
                }

                //Failed to find page number.  Back track to find.
                int prevPageEnd = pageRangeIndex > 0 ? pageRanges[pageRangeIndex - 1].End : -1;
                if(prevPageEnd < Math.Max(0, eachRange.Begin - maxLinesToBackTrace - 1))
                {
                    prevPageEnd = Math.Max(0, eachRange.Begin - maxLinesToBackTrace - 1);
                }

                for(int i = eachRange.Begin - 1; i > prevPageEnd; --i)
                {
                    line = lines[i];
                    var pageMatch = PageNoText.Match(line.Text);
                    if(pageMatch.Success)
                    {
                        if(int.TryParse(pageMatch.Groups["page"].Value, out int pageNumber))
                        {
                            firstPageNumber = pageNumber;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        #region bool TryFindNextPageRange(IReadOnlyArray<TranscriptTextLine> lines, int beginIndex, out RangeI pageIndexRange)

        private static bool TryFindNextPageRange(IReadOnlyArray<TranscriptTextLine> lines, int beginIndex, out RangeI pageIndexRange)
        {
            pageIndexRange = RangeI.Empty;

            if(lines.Count == 0)
            {
                return false;
            }

            int begin, end, beginLineNumber, endLineNumber;
            int prev = beginIndex - 1;
            const int maxLinesToBackTrace = 5;
            while(prev < lines.Count - 1)
            {
                ++prev;

                //Look for first line
                prev = FindLineNumber(lines, prev, lines.Count - 1, 10, true);
                if(prev < 0)
                {
                    return false;
                }

                beginLineNumber = 10;
                endLineNumber = 10;
                begin = prev;
                end = prev;

                //Look backwards to find page start
                for(int n = 9; n >= 1; --n)
                {
                    int begin2 = begin - 1;
                    int end2 = Math.Max(0, begin - maxLinesToBackTrace - 1);
                    var lineIndex = FindLineNumber(lines, begin2, end2, n);
                    if(lineIndex >= 0)
                    {
                        beginLineNumber = n;
                        begin = lineIndex;
                    }
                }

                //Look forwards to find page end
                for(int n = 11; n < 30; ++n)
                {
                    int begin2 = end + 1;
                    int end2 = Math.Min(lines.Count - 1, end + maxLinesToBackTrace + 1);
                    var lineIndex = FindLineNumber(lines, begin2, end2, n);
                    if(lineIndex >= 0)
                    {
                        endLineNumber = n;
                        end = lineIndex;
                    }
                }

                if(beginLineNumber <= 5 && endLineNumber >= 15)
                {
                    //Found page range. Go through the entire page range and fix up unknown line numbers.
                    int assumedLineNumber = beginLineNumber;
                    for(int i = begin; i <= end; ++i)
                    {
                        var line = lines[i];
                        int ln;
                        if(line.TryGetLineRegexLineNumber(out ln))
                        {
                            if(ln == assumedLineNumber || ln == assumedLineNumber + 1)
                            {
                                assumedLineNumber = ln;
                            }
                        }
                        line.TranscriptLineNumber = assumedLineNumber;
                    }

                    pageIndexRange = new RangeI(begin, end);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches from beginIndex toward endIndex, both inclusive and clamped to the array, in
        /// either direction, for the first line whose LineRegex line number equals lineNumber,
        /// returning -1 if none. Unless allowCrossingPageBreaks is set, a line containing a form
        /// feed ends the search.
        /// </summary>
        private static int FindLineNumber(IReadOnlyArray<TranscriptTextLine> lines, int beginIndex, int endIndex, int lineNumber, bool allowCrossingPageBreaks = false)
        {
            beginIndex = beginIndex.Constrain(0, lines.Count - 1);
            endIndex = endIndex.Constrain(0, lines.Count - 1);

            // end is one step past endIndex in the search direction, so the while condition still
            // visits endIndex.
            int end = beginIndex <= endIndex ? endIndex + 1 : endIndex - 1;
            int step = beginIndex <= endIndex ? 1 : -1;
            int i = beginIndex;

            while(i != end)
            {
                var line = lines[i];
                int ln;
                if(line.TryGetLineRegexLineNumber(out ln) && ln == lineNumber)
                {
                    return i;
                }

                //Form feed detected. This is a page break.  Abort if not allowedCrossingPageBreaks.
                if(line.Text.Contains('\x0C') && allowCrossingPageBreaks == false)
                {
                    break;
                }

                i += step;
            }

            return -1;
        }

        #endregion
    }

    #region TranscriptTextLine : TextLine

    /// <summary>
    /// A loaded text line plus the page, line and video time assigned during import, with a cached
    /// LineRegex match shared by the numbering and text helpers.
    /// </summary>
    public class TranscriptTextLine : TextLine
    {
        #region Fields

        /// <summary>
        /// Filled on first use from the Text of that moment and private to this class, so later
        /// Text changes do not refresh it; text has to be final before any LineRegex helper runs.
        /// </summary>
        private System.Text.RegularExpressions.Match? _lineRegexMatch;

        #endregion

        #region TimeSpan? TranscriptVideoTime { get; set; }

        /// <summary>
        /// ImportLine turns it into VideoStart seconds and the synched flag, and ReflowLine copies
        /// it to each piece.
        /// </summary>
        public TimeSpan? TranscriptVideoTime { get; set; }

        #endregion

        #region int TranscriptPageNumber { get; set; }

        public int TranscriptPageNumber { get; set; }

        #endregion

        #region int TranscriptLineNumber { get; set; }

        public int TranscriptLineNumber { get; set; }

        #endregion

        #region bool IsIntentionallyLeftBlank { get; set; }

        /// <summary>
        /// Lets ReflowLines' empty filler lines through ImportLine's blank-line filter.
        /// </summary>
        public bool IsIntentionallyLeftBlank { get; set; }

        #endregion


        #region bool HasTranscriptPageLine { get; }

        /// <summary>
        /// Both numbers start at 0, so a line counts as placed only once a page and a line number
        /// have been assigned.
        /// </summary>
        public bool HasTranscriptPageLine => TranscriptPageNumber > 0 && TranscriptLineNumber > 0;

        #endregion
        
        #region string ToString()

        public override string ToString()
        {
            return $"{{{TranscriptPageNumber}:{TranscriptLineNumber:D2} {Text}}}";
        }

        #endregion

        #region Match GetLineRegexMatch()

        public Match GetLineRegexMatch()
        {
            return _lineRegexMatch ??= TranscriptsTextImport.LineRegex.Match(Text);
        }

        #endregion

        #region bool TryGetLineRegexLineNumber(out int lineNumber)

        public bool TryGetLineRegexLineNumber(out int lineNumber)
        {
            lineNumber = 0;

            var match = GetLineRegexMatch();
            if(!match.Success)
            {
                return false;
            }

            // Leading zeros are outside the group, so "05" parses as 5.
            return Int32.TryParse(match.Groups["line"].Value, out lineNumber);
        }

        #endregion

        #region bool TryGetLineRegexPageNumber(out int pageNumber)

        public bool TryGetLineRegexPageNumber(out int pageNumber)
        {
            pageNumber = 0;

            var match = GetLineRegexMatch();
            if(!match.Success)
            {
                return false;
            }

            // Without a "page:" part the group is empty, so the parse fails and false is returned.
            return Int32.TryParse(match.Groups["page"].Value, out pageNumber);
        }

        #endregion

        #region bool TryGetLineRegexText(out string text, out string prefix)

        public bool TryGetLineRegexText(out string text, out string prefix)
        {
            text = string.Empty;
            prefix = string.Empty;

            var match = GetLineRegexMatch();
            if(!match.Success)
            {
                // A line with no LineRegex match still yields its whole cleaned Text when it has
                // page and line numbers; otherwise the method returns false with empty outputs.
                if(HasTranscriptPageLine)
                {
                    text = CleanText(Text); //Cleanliness got missed before
                    prefix = string.Empty;
                    return true;
                }

                return false;
            }    

            text = CleanText(match.Groups["text"].Value);
            // prefix is "Q", "A" or empty.
            prefix = match.Groups["prefix"].Value;

            return true;
        }

        private static string CleanText(string text)
        {
            return TranscriptsTextImport.TooManySpacesAfterPunctuation.Replace(text, "${punc}  ");
        }
        #endregion
    }

    #endregion
}
