/*
 * Writes the transcript lines of each deposition in the records as fixed-width plain text into one
 * output file. Export runs ExportInternal through TaskHelper so callers get a Task. Settings in
 * the export context choose whether line numbers, page numbers, page breaks and timestamps appear.
 * The first deposition overwrites the file and each later one appends to it, with a header block
 * whenever a new page starts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using Exception = System.Exception;

namespace OblaRo.IO.Export
{
    public class TranscriptsTextExport : TextExport<Deposition>
    {
        public TranscriptsTextExport(IReadOnlyArray<Deposition> records,
            string outputPath, IExportContext exportContext) : base(records, outputPath, exportContext)
        {
        }

        /// <summary>
        /// deepCopy is ignored; the clone shares Records and ExportContext and differs only in its
        /// path.
        /// </summary>
        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new TranscriptsTextExport(Records, newOutputPath, ExportContext);
        }

        public override Task Export(IExecutionStatus status)
        {
            return TaskHelper.InvokeAndReturnAsTask(() => ExportInternal(status));
        }

        private void ExportInternal(IExecutionStatus status)
        {
            bool includeLineNumbers = ExportContext.Settings.IncludeLineNumbersInTranscriptTextExport;
            bool includePageNumbers = ExportContext.Settings.IncludePageNumbersInTranscriptTextExport;
            bool includePageBreaks = ExportContext.Settings.IncludePageBreaksInTranscriptTextExport;
            bool includeTimeStamps = ExportContext.Settings.IncludeTimestampsInTranscriptTextExport;
            // False for the first writer so any existing file is replaced, then set true so later
            // depositions add to the same file.
            bool append = false;

            foreach (Deposition deposition in Records)
            {
                if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> transcriptLines))
                {
                    // A deposition without transcript lines stops the export, and text already
                    // written for earlier depositions stays in the file.
                    throw new Exception();
                }

                FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path)!); // Make sure there is an output folder

                using (var fileStream = new StreamWriter(Path, append))
                {
                    append = true;
                    // Reset for each deposition, so each deposition's first page gets its own
                    // header even if its page numbers repeat earlier ones.
                    int lastPageWritten = 0;

                    foreach (TranscriptLine transcriptLine in transcriptLines)
                    {
                        int pageNumber = transcriptLine.Page;
                        int lineNumber = transcriptLine.Line;
                        string prefixedText = transcriptLine.PrefixedText;
                        string emptySoundWidth = new string(' ', 72);
                        // Unsynced lines get 12 spaces, the width of hh:mm:ss.fff (2+1+2+1+2+1+3),
                        // so text columns match whether or not a line is synced.
                        string timestamp = transcriptLine.IsSynced ? 
                            $"{transcriptLine.VideoStartTime:hh\\:mm\\:ss\\.fff}" : 
                            new string(' ', 12);

                        // Check Page Number
                        if (pageNumber > lastPageWritten)
                        {
                            // A header is written only when the page number rises; a line whose
                            // page is equal or lower continues the current page.
                            lastPageWritten = pageNumber;

                            // Don't add page break lines before page 1
                            if (pageNumber != 1)
                            {
                                // Four blank lines end the previous page, then a form feed or a
                                // blank line, so the gap is five lines either way.
                                fileStream.WriteLine();
                                fileStream.WriteLine();
                                fileStream.WriteLine();
                                fileStream.WriteLine();

                                if (includePageBreaks)
                                {
                                    fileStream.WriteLine("\f");
                                }
                                else
                                {
                                    fileStream.WriteLine();
                                }
                            }

                            // Add "page number" line
                            if (includePageNumbers)
                            {
                                // The page number starts after 72 spaces.
                                fileStream.WriteLine(emptySoundWidth + $"{pageNumber}");
                            }
                            else
                            {
                                fileStream.WriteLine();
                            }

                            // Add 3 empty lines
                            fileStream.WriteLine();
                            fileStream.WriteLine();
                            fileStream.WriteLine();
                        }

                        string pad = new string(' ', 2);
                        string formattedLineNumber = (lineNumber > 9) ? new string(' ', 4) : new string(' ', 3);
                        string shortenedEmptySoundWidth = (lineNumber > 9) ? new string(' ', 9) : new string(' ', 10);

                        if (includeTimeStamps)
                        {
                            // The timestamp goes before the indent on the same line, shifting that
                            // line's text right by 12 characters.
                            fileStream.Write(timestamp);
                        }

                        if (includeLineNumbers)
                        {
                            // The added '\n' plus WriteLine's own newline leaves a blank line
                            // after every transcript line.
                            fileStream.WriteLine(shortenedEmptySoundWidth + lineNumber + pad + prefixedText + '\n');
                        }
                        else
                        {
                            fileStream.WriteLine(shortenedEmptySoundWidth + formattedLineNumber + prefixedText + '\n');
                        }
                    }
                }
            }
        }
    }
}
