/*
 * Builds a notebook deposition from an in-memory MDB transcript database by reading its 'Info',
 * 'Main' and 'Mpegs' tables. Import reads one transcript record with its page lines and media rows
 * inside a read-only transaction, then sorts them. CreateDepositionDto splits the lines across the
 * media files by timecode, and CreateDepositionSegmentDto turns each group into timed transcript
 * lines. The resulting single-deposition DTO goes through DepositionMediaImport, and any
 * depositions it returns are inserted into AddToNotebook when one was given.
 */
namespace OblaRo.IO.Import
{
    using Collections;
    using Comparers;
    using Data;
    using Dto;
    using Extensions;
    using OblaRo.Models;
    using OblaRo.Threading;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Utils;

    /// <summary>
    /// <para>An importer class that can create a new notebook  by paring data stored in the 'Info', 'MAIN', and 'MPEGS' tables of the MDB file loaded into memory.
    /// </para>
    /// </summary>
    public class TranscriptsSanctionImport : MdbImport
    {
        #region Constructors

        public TranscriptsSanctionImport(string path, IImportContext importContext) : this(path, null, importContext)
        {
        }

        public TranscriptsSanctionImport(string path, Notebook? addToNotebook, IImportContext importContext) : base(path, importContext)
        {
            AddToNotebook = addToNotebook;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the three tables first and closes the transaction before any sorting or DTO
        /// building, so the database is held only for the reads; the later steps work on the
        /// in-memory SanctionTranscript.
        /// </summary>
        public override async Task Import(IExecutionStatus status)
        {
            var infoRecordSource = ImportContext.Repository.CreateRecordSource<SanctionTranscript>("Info");
            var mainRecordSource = ImportContext.Repository.CreateRecordSource<SanctionTranscriptPageLine>("Main");
            var mpegsRecordSource = ImportContext.Repository.CreateRecordSource<SanctionTranscriptMpeg>("Mpegs");

            SanctionTranscript sanctionTranscript;

            var db = infoRecordSource.DataContext.GetDatabase(Path);

            using (var transaction = db.BeginTransaction(DatabaseAccess.ReadOnly))
            {
                var infoRecords = db.SelectRecords(transaction, infoRecordSource, token: status.CancellationToken);
                // The Info table must hold exactly one record, because it becomes the single
                // deposition; an empty table and a table with several rows fail with different
                // messages.
                if (infoRecords.Count == 0)
                {
                    throw new ImportException("No transcript information was found.", this);
                }
                if (infoRecords.Count != 1)
                {
                    throw new ImportException("Info table contains incorrect number of records.", this);
                }

                sanctionTranscript = infoRecords[0];

                sanctionTranscript.PageLines.AddRange(
                    db.SelectRecords(transaction, mainRecordSource, token: status.CancellationToken));
                sanctionTranscript.Mpegs.AddRange(
                    db.SelectRecords(transaction, mpegsRecordSource, token: status.CancellationToken));
            }

            var comparer = Comparer<int>.Default;
            // Page lines are ordered by page-and-line and media by Index, because
            // CreateDepositionDto walks both lists in this order to assign lines to media files.
            sanctionTranscript.PageLines.Sort((x, y) => comparer.Compare(x.GetPageLine(), y.GetPageLine()));
            sanctionTranscript.Mpegs.Sort((x, y) => comparer.Compare(x.Index, y.Index));

            TranscriptDto transcript = new TranscriptDto
                                            {
                                                Depositions = new[] { CreateDepositionDto(sanctionTranscript) }
                                            };



            DepositionDto? deposDto = transcript.Depositions?.FirstOrDefault();

            IReadOnlyArray<Deposition> depos = ReadOnlyArray<Deposition>.Empty;
            if(deposDto != null)
            {
                // The single deposition DTO goes to DepositionMediaImport, and only the results
                // that are Deposition instances are kept for the notebook step.
                var mediaImport = new DepositionMediaImport(deposDto.AsReadOnlyArrayOf(), this);

                await mediaImport.Import(status);

                depos = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();
            }

            // Notebooks are written only when a target notebook was passed to the constructor and
            // the media import produced at least one deposition.
            if (AddToNotebook != null && depos.Count > 0)
            {
                //load the notebook
                await ImportContext.Repository.Write(
                    (w) => w.InsertNotebooks(depos, AddToNotebook));
            }
        }

        #region Helpers

        /// <summary>
        /// Creates one segment per media row, handing out consecutive runs of the sorted page
        /// lines; the deposition's Time is always left empty.
        /// </summary>
        private static DepositionDto CreateDepositionDto(SanctionTranscript source)
        {
            var result = new DepositionDto
            {
                DepoFirstName = source.FirstName,
                DepoLastName = source.LastName,
                Date = source.DateText,
                Time = string.Empty,
                LinesPerPage = source.LinesPerPage,
            };


            var sourceMpegs = source.Mpegs.ReadOnly;
            // With no media rows, a single placeholder media file with Index 1 and the no-sync
            // file name is used, so the lines still form one segment.
            if (sourceMpegs.Count == 0)
            {
                //create a dummy Mpeg based on what we already know
                var dummyMpeg = source.CreateMpeg();
                dummyMpeg.Index = 1;
                dummyMpeg.FullPath = Constants.FilenameNoSync;
                sourceMpegs = dummyMpeg.AsReadOnlyArrayOf();
            }

            var sourceLines = source.PageLines.ReadOnly;
            // lineIndex is shared across all media files, so each line is visited once; lines
            // still left after the last media file's end time are not placed in any segment.
            int lineIndex = 0;
            List<DepositionSegmentDto> segments = new List<DepositionSegmentDto>(sourceMpegs.Count);
            List<SanctionTranscriptPageLine> lines = new List<SanctionTranscriptPageLine>();

            foreach (var sourceMpeg in sourceMpegs)
            {
                float end = sourceMpeg.Offset + sourceMpeg.Duration;

                lines.Clear();

                for (; lineIndex < sourceLines.Count; lineIndex++)
                {
                    var line = sourceLines[lineIndex];

                    if (line.LineNum == 0)
                    {
                        continue;
                    }

                    // A line past this file's end (Offset + Duration) closes the segment without
                    // being consumed, so the next media file starts with it; for example, with
                    // Offset 0 and Duration 60, lines at 10 and 50 stay here and a line at 70
                    // moves on.
                    if (line.Timecode > end)
                    {
                        break;
                    }

                    lines.Add(line);
                }

                segments.Add(CreateDepositionSegmentDto(sourceMpeg, lines.AsReadOnlyArray()));
            }

            result.Segments = segments.ToArray();

            return result;
        }

        /// <summary>
        /// Builds one segment whose times are relative to the media file, so line timecodes have
        /// the file's Offset subtracted.
        /// </summary>
        private static DepositionSegmentDto CreateDepositionSegmentDto(SanctionTranscriptMpeg source,
            IReadOnlyArray<SanctionTranscriptPageLine> lines)
        {
            var result = new DepositionSegmentDto
            {
                Filename = System.IO.Path.GetFileName(source.FullPath),
                Id = source.Index,
                StartTime = 0,
                StopTime = source.Duration,
            };


            // An empty group gives a segment with file, id and duration but no page range and no
            // transcript lines.
            if (lines.Count == 0)
            {
                return result;
            }

            result.FirstPgLn = lines[0].GetPageLine();
            result.LastPgLn = lines[lines.Count - 1].GetPageLine();

            var resultLines = new List<TranscriptLineDto>(lines.Count);

            // The starting stop time is the smallest positive timecode, or 0 when there is none,
            // made relative to the file when it is not below the Offset; for example, Offset 120
            // and smallest timecode 125 give 5.
            float lastTime = lines.Select(l => l.Timecode).Where(t => t > 0f).DefaultIfEmpty().Min();
            if (lastTime >= source.Offset)
            {
                lastTime -= source.Offset;
            }

            float defaultStopTime = lastTime;
            float sourceDuration = source.Duration;

            // The page range above was taken in page-and-line order, but the lines are emitted in
            // Index order.
            lines = lines.OrderBy(l => l.Index).ToArray(lines.Count).AsReadOnlyArray();

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];

                if (line.LineNum == 0)
                {
                    continue;
                }

                var text = line.GetTextOnly(out string prefix);

                // Following lines with the same page-and-line are merged into this line's text,
                // and i skips past them, so the merged line keeps the first line's timecode, sync
                // flag and prefix.
                SanctionTranscriptPageLine? nextLine = i + 1 < lines.Count ? lines[i + 1] : null;

                //Find lines that are on the same timeline
                while (nextLine?.GetPageLine() == line.GetPageLine())
                {
                    //concant 
                    var nextText = nextLine.GetTextOnly(out _);

                    text = $"{text.TrimEnd(' ')} {nextText.TrimStart(' ')}";

                    i++;
                    nextLine = i + 1 < lines.Count ? lines[i + 1] : null;
                }

                //Time we'll use for the end of the line
                float stopTime = defaultStopTime;

                // For a synced line, it starts at the later of the previous end and its own
                // relative timecode, and it ends at the next synced line's time, or at the file's
                // duration if no synced line follows; for example, with Offset 100, a line at 110
                // after a previous end of 5 and a next synced line at 130 runs 10 to 30.
                if (line.IsSynced())
                {
                    //figure out when the next line started
                    for (int l = i + 1; l < lines.Count; l++)
                    {
                        nextLine = lines[l];

                        if (nextLine.IsSynced())
                        {
                            break;
                        }
                    }

                    stopTime = Math.Max(stopTime, line.Timecode - source.Offset);
                    defaultStopTime = stopTime;

                    if (nextLine?.IsSynced() == true)
                    {
                        defaultStopTime = Math.Max(defaultStopTime, nextLine.Timecode - source.Offset);
                    }
                    else
                    {
                        defaultStopTime = sourceDuration;
                    }
                }

                // VideoStart takes stopTime, the computed start, while VideoStop takes the updated
                // defaultStopTime, so an unsynced line starts and ends at the previous line's end.
                var dto = new TranscriptLineDto
                {
                    Page = line.PageNum,
                    Line = line.LineNum,
                    VideoStart = stopTime,
                    VideoStop = defaultStopTime,
                    VideoId = source.Index,
                    Prefix = prefix,
                    IsEdited = false.ToYesNo(),
                    IsSynched = line.IsSynced().ToYesNo(),
                    IsRedacted = line.Redact.ToYesNo(),
                    Text = text.Trim()
                };

                resultLines.Add(dto);
            }
            result.TranscriptLines = resultLines.ToArray();

            return result;
        }

        /// <summary>
        /// If we added the the transcript to the library then we create the depositions and their associated
        /// notebook.
        /// </summary>
        private Notebook? AddToNotebook { get; }

        #endregion
        #endregion
    }
}
