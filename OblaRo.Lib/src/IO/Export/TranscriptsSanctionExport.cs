/*
 * Converts a deposition's transcript into a Sanction database file. Export loads the deposition's
 * children and writes three CSV tables (info, media segments and transcript lines) into a
 * temporary folder. It then copies a template .mdb from the schema folder to the output path and
 * runs an external import tool that loads the CSVs into that copy. Text fields pass through
 * PrepareStringForCSV, and the temporary folder stays in place until the tool has exited.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    public class TranscriptsSanctionExport : FileBase, IExportToFile
    {
        public TranscriptsSanctionExport(Deposition record, string outputPath, IExportContext exportContext)
            : base(outputPath, exportContext.FileManager)
        {
            this.Record = record;
            this.ExportContext = exportContext;
            this.DisplayName = this.Filename ?? string.Empty;
        }

        public async Task Export(IExecutionStatus status)
        {
            // A deposition without a transcript produces no output file at all, not even the
            // template copy.
            if (Record.Transcript == null)
            {
                return;
            }

            // Children must be loaded before the tables are built, because BuildMainTable reads
            // Record.Children directly.
            await Record.LoadChildren(this.ExportContext.Repository);

            // The CSVs live in this folder, which is disposed only after the import process has
            // finished reading them.
            using (var temp = new TempFolder(this.FileManager))
            {
                /* Write the CSV tables we'll feed to mdb-import */
                var infoCSVpath = temp.GetFirstAvailableFilePath("info.csv");
                var infoSb = new StringBuilder();
                BuildInfoTable(infoSb);
                File.WriteAllText(infoCSVpath, infoSb.ToString());

                var mpegsCSVpath = temp.GetFirstAvailableFilePath("mpegs.csv");
                var mpegsSb = new StringBuilder();
                await BuildMPEGsTable(mpegsSb);
                File.WriteAllText(mpegsCSVpath, mpegsSb.ToString());

                var mainCSVpath = temp.GetFirstAvailableFilePath("main.csv");
                var mainSb = new StringBuilder();
                BuildMainTable(mainSb);
                File.WriteAllText(mainCSVpath, mainSb.ToString());
                
                var sanctionSourceMDBpath = System.IO.Path.Combine(this.FileManager.Paths.SchemaFolder, "_sanction.mdb");
                var sanctionDestPath = this.Path;
                // Any existing file at the output path is overwritten, so the import starts from a
                // fresh template.
                File.Copy(sanctionSourceMDBpath, sanctionDestPath, true);

                var mdbExePath = System.IO.Path.Combine(this.FileManager.Paths.GetLibraryPath("mdb-import-x86"), "OblaRo_MdbImport.exe");
                var startInfo = new ProcessStartInfo
                {
                    Arguments = $"--mdb \"{sanctionDestPath}\" --Info \"{infoCSVpath}\" --MPEGS \"{mpegsCSVpath}\" --Main \"{mainCSVpath}\"",
                    FileName = mdbExePath,
                    CreateNoWindow = true,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    StandardOutputEncoding = Encoding.UTF8
                };
                
                // These environment values apply only to the child process and ask it to treat
                // text as UTF-8.
                startInfo.EnvironmentVariables.Add("MDBICONV", "UTF-8");
                startInfo.EnvironmentVariables.Add("MDB_JET3_CHARSET", "UTF-8");

                try
                {
                    using (Process process = Process.Start(startInfo))
                    {
                        // Standard output is redirected, so it is drained to the end before
                        // WaitForExit; waiting first could block once the output pipe fills.
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        // Exit codes 0 and 1 are both accepted as success, and any other code
                        // throws.
                        if (process.ExitCode != 0 && process.ExitCode != 1)
                        {
                            throw new Exception("Export failed with code " + process.ExitCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged under the export aspect and then rethrown unchanged to
                    // the caller.
                    Log.Handle(ex, LogAspect.IO_Export);
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the header and a single data row with Index 1 describing the deposition; with no
        /// transcript, only the header is written.
        /// </summary>
        private void BuildInfoTable(StringBuilder infoSb)
        {
            var headers = new string[]
            {
                "Index",
                "MediaGroup",
                "SourceCase",
                "FirstName",
                "LastName",
                "Date",
                "StartPage", 
                "EndPage",
                "LinesPerPage",
                "Complete"
            };

            infoSb.Append(string.Join(",", headers));
            infoSb.AppendLine();

            var transcript = this.Record.Transcript;

            if (transcript == null)
            {
                return;
            }

            // When the deponent name can't be split, both name fields stay as empty, unquoted
            // strings.
            var nameSplit = TranscriptToolkit.SplitToFirstLastName(transcript.Deponent, true);

            var firstName = string.Empty;
            var lastName = string.Empty;
            var mediaGroup = PrepareStringForCSV(this.Record.Barcode);

            if (nameSplit != null)
            {
                firstName = PrepareStringForCSV(nameSplit[0].Trim());
                lastName = PrepareStringForCSV(nameSplit[1].Trim());
            }

            // Format "g" with invariant info gives a short date and short time, and a null Date
            // becomes an empty field.
            var dateString = PrepareStringForCSV(transcript.Date?.ToString("g", DateTimeFormatInfo.InvariantInfo));
            var linesPerPageString = PrepareStringForCSV(transcript.LinesPerPage.ToString());
            this.Record.TryGetTranscriptLines(out var transcriptLines);
            // The page range comes from the first and last entries of transcript.Lines, so the
            // transcript must hold at least one line.
            var firstPageString = PrepareStringForCSV(transcript.Lines[0].Page.ToString());
            var lastPageString = PrepareStringForCSV(transcript.Lines[transcript.Lines.Count - 1].Page.ToString());


            var caseFolder = this.ExportContext.CasePaths.CaseFolder;
            // Takes the text after the last backslash, so a CaseFolder of C:\Cases\Alpha gives
            // "Alpha". With no backslash, LastIndexOf returns -1 and the whole path is used.
            var case_ = PrepareStringForCSV(caseFolder.Substring(caseFolder.LastIndexOf('\\') + 1));

            var complete = "0";

            var data = new string[]
            {
                "1",
                mediaGroup,
                case_,
                firstName,
                lastName,
                dateString,
                firstPageString,
                lastPageString, 
                linesPerPageString,
                complete
            };

            infoSb.Append(string.Join(",", data));
            infoSb.AppendLine();
        }

        /// <summary>
        /// Writes one row per child segment; when GetChildren returns null, nothing is written, not
        /// even the header.
        /// </summary>
        private async Task BuildMPEGsTable(StringBuilder mpegsSb)
        {
            var segments = await this.Record.GetChildren(this.ExportContext.Repository);

            if (segments == null)
            {
                return;
            }

            var headers = new string[]
            {
                "Index",
                "MediaGroup",
                "ID",
                "FullPath",
                "Duration",
                "Offset",
                "LineStart",
                "LineEnd",
                "SyncState"
            };
            mpegsSb.Append(string.Join(",", headers));
            mpegsSb.AppendLine();

            // Rows are numbered from 1 because the string used in a row lags the counter by one.
            // The first row writes "1", and only then does index become "2".
            var index = "1";
            var indexInt = int.Parse(index);
            string mediaGroup = PrepareStringForCSV(this.Record.Barcode);
            string id = string.Empty;
            string fullpath = string.Empty;
            string duration = string.Empty;
            string offset = string.Empty;
            string lineStart = string.Empty;
            string lineEnd = string.Empty;
            string syncState = string.Empty;

            foreach (var segment in segments)
            {
                indexInt++;

                id = PrepareStringForCSV(segment.Barcode.ToString());

                // Prefers an existing media file path and falls back to the segment's computed
                // absolute path.
                if (!segment.TryFindExistingMediaPath(out var mediaPath))
                {
                    mediaPath = segment.GetAbsoluteFilePath();
                }

                fullpath = PrepareStringForCSV(mediaPath) ?? string.Empty;

                // Duration and offset are the length and begin of the segment limit's time range,
                // in seconds. Line start, line end and sync state are always written empty.
                duration = PrepareStringForCSV(segment.Limit?.TimeRange.Duration.TotalSeconds.ToString()) ?? "0";

                offset = PrepareStringForCSV(segment.Limit.TimeRange.Begin.TotalSeconds.ToString());

                var data = new string[]
                {
                    index,
                    mediaGroup,
                    id,
                    fullpath,
                    duration,
                    offset,
                    lineStart,
                    lineEnd,
                    syncState,
                };

                mpegsSb.Append(string.Join(",", data));
                mpegsSb.AppendLine();

                index = indexInt.ToString();
            }

        }
        
        /// <summary>
        /// Writes one row per transcript line after trimming trailing blank lines, with timing
        /// derived from the segment each line belongs to.
        /// </summary>
        private void BuildMainTable(StringBuilder mainSb)
        {
            var headers = new string[] 
            { 
                "Index",
                "Timecode", 
                "TimeStamp", 
                "Temp",
                "PageNum", 
                "LineNum", 
                "NoDisplay",  
                "Text",  
                "Native", 
                "Redact" 
            };
            mainSb.Append(string.Join(",", headers));
            mainSb.AppendLine();

            this.Record.TryGetTranscriptLines(out var transcriptLines);

            if (transcriptLines == null)
            {
                return;
            }

            //remove all empty lines at the end
            var emptyCountEnd = transcriptLines.Reverse().TakeWhile(l => string.IsNullOrWhiteSpace(l.Text)).Count();
            // For example, 10 lines whose last two are whitespace give emptyCountEnd 2, so the
            // first 8 lines are kept; blank lines earlier in the transcript remain.
            transcriptLines = transcriptLines.Take(transcriptLines.Count - emptyCountEnd).ToReadOnly();

            // Here the counter is incremented and copied before each row is written, so the first
            // row gets Index 2 and the next gets 3.
            var index = "1";
            var indexInt = int.Parse(index);
            var timecode = string.Empty;
            var timestamp = string.Empty;
            var temp = PrepareStringForCSV("LN");
            var pageNumString = string.Empty;
            var lineNumString = string.Empty;
            var noDisplay = "0";
            var data = string.Empty;
            var native = string.Empty;
            var redact = "0";

            // Requires at least one child segment; lines are matched to segments by VideoId,
            // starting from the first child.
            var currentDepositionSegment = this.Record.Children[0];
            var limit = currentDepositionSegment.Limit;

            foreach (var line in transcriptLines)
            {
                indexInt++;
                // The segment is looked up again only when a line's VideoId changes.
                // SingleOrDefault throws if two children share that BarcodeId, and no match leaves
                // limit null, so the guard below fails.
                if(currentDepositionSegment?.BarcodeId != line.VideoId)
                {
                    currentDepositionSegment = this.Record.Children.SingleOrDefault(s => s.BarcodeId == line.VideoId);
                    limit = currentDepositionSegment?.Limit;
                }

                Guard.IsNotNull(limit, "limit");

                if (line.IsSynced)
                {
                    // Line time is relative to its segment, so it is shifted by the segment's
                    // start. A start of 60 s plus 5.25 s gives timecode "65.250000" and timestamp
                    // "00:01:05".
                    var time = limit.StartTime + line.VideoStartTime;
                    timecode = time.TotalSeconds.ToString("0.000000", CultureInfo.InvariantCulture);
                    timestamp = PrepareStringForCSV($"{time.Hours:D2}:{time.Minutes:D2}:{time.Seconds:D2}");
                }
                else
                {
                    // Unsynced lines get empty timing fields; the reset is needed because these
                    // variables carry over from the previous line.
                    timestamp = string.Empty;
                    timecode = string.Empty;
                }

                pageNumString = line.PageLine.Page.ToString();
                index = indexInt.ToString();
                
                lineNumString = line.PageLine.Line.ToString();

                data = PrepareStringForCSV(line.PrefixedText);

                // Index, timecode and page and line numbers are unquoted, while the constant Temp
                // value, the timestamp and the text are quoted.
                var dataArr = new string[] { index, timecode, timestamp, temp, pageNumString, lineNumString, noDisplay, data, native, redact };
                mainSb.Append(string.Join(",", dataArr));
                mainSb.AppendLine();
            }
        }

        /// <summary>
        /// Null becomes an empty, unquoted field. Otherwise quotes are doubled and the value is
        /// wrapped, so He said "hi" becomes "He said ""hi""".
        /// </summary>
        private static string PrepareStringForCSV(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            if (input.Contains('"'))
            {
                input = input.Replace("\"", "\"\"");
            }

            input = "\"" + input + "\"";

            return input;
        }

        /// <summary>
        /// Builds a new export for the same deposition and context at another path.
        /// </summary>
        public IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new TranscriptsSanctionExport(Record, newOutputPath, ExportContext);
        }

        public Deposition Record { get; }

        public IExportContext ExportContext { get; }

        public string DisplayName { get; }
    }
}
