using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Transcripts
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        private static void FillTranscriptDtoUnsynced(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            var segDto = CreateSegmentDtoUnsynched(lines.ToItems<TranscriptLine>());
            depoDto.Segments = new DepositionSegmentDto[] { segDto };

            // Every line goes into the single unsynced segment, so the DTO line total must equal
            // the input count.
            var lineCount = depoDto.Segments?.Select(s => s.TranscriptLines?.Length ?? 0).DefaultIfEmpty(0).Sum() ?? 0;
            Guard.IsTrue(lineCount == lines.Count, "allLinesAccountedFor");
        }

        private static List<DepositionSegmentDto> CreateSegmentDtos(
            IReadOnlyList<ITranscriptSegmentViewModel> segments,
            IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            var dtos = new List<DepositionSegmentDto>();

            // for the case where we are editing the selected segment, ensure any adjustment to the limits are copied over
            // to the segments' timecode ranges before saving the transcript's file

            var segBarcodeId = 0;       // goes from 1 to number of segments

            var totalTime = TimeSpan.Zero;
            var currLimitPos = totalTime;

            if (lines.Count > 0)
            {
                // ensure that all lines in the document are within a selected segment's page/line range. if the first line
                // isn't then expand the first selected segment's page/line range to ensure that the line is included
                var firstPageLine = lines[0].Item.PageLine;

                // Only the first segment with a non-empty page/line range is stretched back to the
                // first line, so no leading line is left outside every segment.
                var firstSelectedSegment = segments.FirstOrDefault(s => !s.PageLineRange.IsEmpty);
                if (firstSelectedSegment != null)
                {
                    if (firstSelectedSegment.PageLineRange.Begin != firstPageLine)
                    {
                        firstSelectedSegment.PageLineRange = new PageLineRange(firstPageLine, firstSelectedSegment.PageLineRange.End);
                    }
                }
            }

            foreach (var segment in segments)
            {
                segBarcodeId++;
                segment.Item.BarcodeId = segBarcodeId;
                segment.Item.Limit.SegmentBarcodeId = segBarcodeId;

                if (!segment.PageLineRange.IsEmpty)
                {
                    // for any segment line that is not in the currently selected page/line range, ensure its page/line is not
                    // within this selected range. we want to avoid situations when scrolling down causes a newly scrolled segment
                    // from extending this segment's range
                    var nextSegment = segments.Skip(segBarcodeId).FirstOrDefault(s => !s.PageLineRange.IsEmpty && s != segment);
                    PageLine endPageLine;

                    if (nextSegment != null)
                    {
                        var nextPageLineIndex = lines.FindLineIndex(nextSegment.PageLineRange.Begin);
                        // The next selected segment cannot start on the first line, because this
                        // segment ends on the line just before it.
                        Guard.IsTrue(nextPageLineIndex > 0, "nextPageLineIndex");
                        endPageLine = lines[nextPageLineIndex - 1].Item.PageLine;
                    }
                    else
                    {
                        Guard.IsTrue(lines.Count > 0, "hasLines");
                        endPageLine = lines[lines.Count - 1].Item.PageLine;
                    }

                    if (segment.PageLineRange.End != endPageLine)
                    {
                        // * this occurs when scrolling down & have edited a line, through double click, in another segment 
                        // * or possibly when the document is edited & the document is shortened (by removing paragraphs)

                        segment.PageLineRange = new PageLineRange(
                            segment.PageLineRange.Begin,
                            endPageLine
                        );
                    }
                }

                // This runs once per segment over the whole line list, before that segment's line
                // DTOs are built.
                TranscriptLineExtensions.CorrectSyncTimes(lines);

                var transcriptLineDtos = CreateTranscriptLineDtos(
                    segment,
                    lines
                );

                // deal with multi-media depositions, where each media's size can vary & can't automatically calculate
                // time sync using mpeg standards

                var limit = segment.Item.Limit.Duration;
                // A limit with zero duration is filled in from the segment's own duration and
                // placed right after the previous segment. Example: segments lasting 10s and 20s
                // get 0–10s and 10–30s.
                if (limit == TimeSpan.Zero)
                {
                    limit = segment.Duration;
                    segment.Item.Limit.StartTime = currLimitPos;
                    segment.Item.Limit.StopTime = currLimitPos + limit;
                }

                // currLimitPos always advances by the limit used, whether the limit was already
                // set or just computed.
                currLimitPos += limit;

                // StartTime is always 0 and StopTime is the limit length, so each segment DTO
                // holds times relative to its own media.
                var segDto = new DepositionSegmentDto()
                {
                    Id = segment.Item.Limit.SegmentBarcodeId,
                    Filename = segment.Item.Filename,
                    StartTime = 0.0,
                    StopTime = limit.TotalSeconds,
                    FirstPgLn = segment.PageLineRange.BeginPgLn,
                    LastPgLn = segment.PageLineRange.EndPgLn,
                    TranscriptLines = transcriptLineDtos,
                };

                dtos.Add(segDto);
            }

            return dtos;
        }

        /// <summary>
        ///     creates a transcript line dto given the page/line range of the segment
        ///     native to OblaRo.Lib so we don't take a dependency on App code
        /// </summary>
        public static TranscriptLineDto[] CreateTranscriptLineDtos(ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            if (allLines.Count == 0 || segment.PageLineRange.IsEmpty)
            {
                return Array.Empty<TranscriptLineDto>();
            }

            // Find line index boundaries based on PageLine positions (handles gaps)
            int startIndex = allLines.FindLineIndex(segment.PageLineRange.Begin);
            int endIndex = allLines.FindLineIndex(segment.PageLineRange.End);

            // A range boundary that does not match a line throws instead of producing a partial
            // list.
            if (startIndex < 0 || endIndex < 0)
            {
                throw new ArgumentException("Segment page/line range is not valid for the lines provided.");
            }

            // Indexes are inclusive. Example: startIndex 4 and endIndex 9 give 6 lines. This holds
            // even when page/line numbers have gaps.
            int count = (endIndex - startIndex) + 1;
            var dtos = new List<TranscriptLineDto>(count);

            // Use Skip and Take to avoid array allocations
            foreach (var lineVM in allLines.Skip(startIndex).Take(count))
            {
                // Directly update index properties to match final state
                lineVM.Segment = segment.Item;
                // The record's fields are updated from the view model before the DTO is built, so
                // the DTO reflects the current sync state.
                lineVM.Item.IsSynced = lineVM.IsSynced;
                lineVM.Item.VideoId = segment.Item.Limit.SegmentBarcodeId;
                lineVM.Item.VideoStartTime = lineVM.SyncInfo.VideoTimeRange.Begin;
                lineVM.Item.VideoStopTime = lineVM.SyncInfo.VideoTimeRange.End;
                lineVM.Item.SyncScore = lineVM.IsSynced ? lineVM.SyncInfo.Score : null;

                dtos.Add(new TranscriptLineDto(lineVM.Item));

                var syncInfo = lineVM.SyncInfo;
                // The modified flag is cleared only after the DTO has captured the line, so later
                // edits show up as new changes.
                if (syncInfo.IsModified)
            	{
                    lineVM.SyncInfo = syncInfo.Unmodified();
                }
            }

            return dtos.ToArray();
        }

        public static DepositionSegmentDto CreateSegmentDtoUnsynched(IReadOnlyList<TranscriptLine> lines = null)
        {
            // Null or empty input falls back to PageLine.MinValue for both the first and last
            // page/line.
            var firstLine = lines?.Select(l => l.PageLine)?.DefaultIfEmpty(PageLine.MinValue)?.Min() ?? PageLine.MinValue;
            var lastLine = lines?.Select(l => l.PageLine)?.DefaultIfEmpty(PageLine.MinValue)?.Max() ?? PageLine.MinValue;

            return new DepositionSegmentDto()
            {
                Id = 1,
                Filename = Constants.FilenameNoSync,
                StartTime = 0.0,
                StopTime = 0.0,
                FirstPgLn = firstLine.PgLn,
                LastPgLn = lastLine.PgLn,

                TranscriptLines = lines?.Select(l => new TranscriptLineDto(l))?.ToArray(),
            };
        }

        #region ---- sync area ----

        bool ITranscriptToolkit.TryLoadTranscriptDto(Deposition depo, out TranscriptDto dto, bool doNotCopyToRecords)
        {
            return TryLoadTranscriptDto(depo, out dto, doNotCopyToRecords);
        }

        public static bool TryLoadTranscriptDto(Deposition depo, out TranscriptDto dto, bool doNotCopyToRecords = false)
        {
            dto = null;

            var xmlPath = depo?.Transcript?.GetAbsoluteFilePath();
            // A missing depo, transcript or file all lead to a path File.Exists rejects, and the
            // method returns false with dto null.
            if (!File.Exists(xmlPath))
            {
                return false;
            }

            dto = XmlUtil.Load<TranscriptDto>(xmlPath);

            // By default the loaded data is copied onto the deposition records, and the true
            // argument is passed through to CopyTo.
            if (!doNotCopyToRecords)
            {
                dto.CopyTo(depo, true);
            }

            return dto != null;
        }

        public void SaveTranscriptDto(TranscriptDto dto, Transcript transcript, int maxBackupCount = 0)
        {
            var xmlPath = transcript.GetAbsoluteFilePath();
            SaveTranscriptDto(xmlPath, dto, maxBackupCount);
        }

        public void SaveTranscriptDto(string xmlPath, TranscriptDto dto, int maxBackupCount = 0)
        {
            // The transcript is written to a free temporary path first, so the real file at
            // xmlPath is only touched after the whole document has been saved.
            var tmpPath = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath + ".tmp");

            // save file
            XmlUtil.Save<TranscriptDto>(dto, tmpPath, DataContext.FileManager);

            // get path to backup folder
            var filename = Path.GetFileNameWithoutExtension(xmlPath);
            var extension = Path.GetExtension(xmlPath);
            var folder = Path.GetDirectoryName(xmlPath);
            var backupDir = Path.Combine(folder, filename);

            // get a list of existing transcript backups
            var backupPath = "backup";
            var existingBackupPath = (string)null;
            var files = Directory.EnumerateFiles(folder, $"{filename}_{backupPath}*{extension}", SearchOption.TopDirectoryOnly);
            // existingBackupPath stays null unless backup files matching "<name>_backup*<ext>"
            // already exist in the folder or a positive maxBackupCount is given.
            if (files.Count() > 0 || maxBackupCount > 0)
            {
                // Newest backups come first, so Skip keeps the newest maxBackupCount - 1 and
                // deletes the rest, leaving room for the copy made by this save. Example: with
                // maxBackupCount 3 and five backups, the two newest stay and three are deleted.
                // With 0, Skip(-1) skips nothing, so every existing backup is deleted.
                var backups = files.
                    Select(f => new FileInfo(f)).
                    OrderByDescending(f => f.LastWriteTime).
                    Skip(maxBackupCount - 1).       // subtract 1 because we'll be saving a new backup copy below
                    ToList();

                // remove existing backup copies if over max
                foreach (var backup in backups)
                {
                    File.Delete(backup.FullName);
                }

                // will create a timestamped backup copy
                existingBackupPath = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath.Replace(extension, "_" + backupPath + extension));
            }

            // move xml (saved) to standard transcript path
            if (File.Exists(xmlPath))
            {
                // copy xml (saved) to a timestamped backup path
                DataContext.FileManager.Replace(tmpPath, xmlPath, existingBackupPath);
            }
            else
            {
                File.Move(tmpPath, xmlPath);
            }
        }

        #endregion

        #region ---- timecode sync ----

        public Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
            {
                foreach (var line in lines)
                {
                    var syncInfo = line.SyncInfo;
                    line.SyncInfo = TranscriptLineSyncInfo.Unsynced(syncInfo.VideoTimeRange, syncInfo.SegmentBarcodeId, true);
                }
            });
        }

        public async Task SetTimecode(
            TimeSpan syncBegin,
            ITranscriptLineViewModel line,
            ITranscriptSegmentViewModel segment,
            IReadOnlyList<ITranscriptLineViewModel> allLines,
            IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
        {
            // Backward propagation runs first so earlier lines are filled before forward
            // propagation works out the end of this line's range.
            PropagateTimecodeBackward(syncBegin, line, segment, allLines);

            var pos = (TimeSpan)default;
            PropagateTimecodeForward(out pos, line, segment, allLines);

            // setting the sync range does not set/update the page line range

            var segmentBarcodeId = segment.Item.Limit.SegmentBarcodeId;
            // pos is the next synced line's begin time, or the segment duration when there is
            // none, so it must not come before syncBegin.
            Guard.IsTrue(syncBegin <= pos, "areTimecodesInOrder");
            line.SyncInfo = TranscriptLineSyncInfo.Synced(new TimeRange(syncBegin, pos), segmentBarcodeId);

            // After any timecode change the whole transcript is validated again so problem markers
            // stay current.
            await ValidateSync(allLines, allSegments);
        }

        // propagates the line's time code to the first line of the segment if a previous line is not already synced
        private static PageLineRange PropagateTimecodeBackward(TimeSpan pos, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            int lineIndex = line.LineIndex;

            // start with the nearest synced line from the line index
            var prevSyncLine = allLines.Take(lineIndex).Reverse().FirstOrDefault(l => l.IsSynced && !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);
            var nearSyncLine = prevSyncLine ?? allLines.Take(lineIndex).FirstOrDefault(l => !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);
            var firstLineOfSegment = allLines.Skip(lineIndex - 1).FirstOrDefault();

            if (nearSyncLine == null || firstLineOfSegment == null)
            {
                return PageLineRange.Empty;
            }

            var nearSyncPageLine = nearSyncLine.Item.PageLine;
            var firstSegmentPageLine = firstLineOfSegment.Item.PageLine;

            var range = new TimeRange(pos, pos);
            // A synced anchor keeps its begin and has its end moved to pos. An unsynced anchor
            // gets the zero-length range pos–pos.
            nearSyncLine.SyncInfo = nearSyncLine.IsSynced
                ? nearSyncLine.SyncInfo.WithVideoTimeRange(new TimeRange(nearSyncLine.SyncInfo.VideoTimeRange.Begin, range.End))
                : nearSyncLine.SyncInfo.WithVideoTimeRange(range);

            // Lines strictly between the anchor and this line get the zero-length range at pos.
            var begin = nearSyncLine.LineIndex + 1;
            var count = line.LineIndex - begin;
            foreach (var ln in allLines.Skip(begin).Take(count))
            {
                ln.SyncInfo = ln.SyncInfo.WithVideoTimeRange(range);
            }

            return new PageLineRange(nearSyncLine.Item.PageLine, firstSegmentPageLine);
        }

        // propagates the line's time code to the last line of the segment if the line time code occurs 
        // before the positon of next line
        private static PageLineRange PropagateTimecodeForward(out TimeSpan endSync, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            int lineIndex = line.LineIndex;

            // start with the nearest synced line from the line index
            endSync = segment.Duration;
            // The nearest later synced line of the same segment bounds this line. Without one, the
            // last problem-free line of the segment after this line is used.
            var nextSyncLine = allLines.Skip(lineIndex + 1).FirstOrDefault(l => l.IsSynced && !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);    // null when no more synched lines
            var nearSyncLine = nextSyncLine ?? allLines.Skip(lineIndex + 1).LastOrDefault(l => !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);
            var lastLineOfSegment = allLines.Skip(lineIndex + 1).FirstOrDefault();

            if (lastLineOfSegment == null || nearSyncLine == null)
            {
                return PageLineRange.Empty;
            }

            var nearPageLine = nearSyncLine.Item.PageLine;
            var firstPageLine = lastLineOfSegment.Item.PageLine;

            // endSync becomes the next synced line's begin, otherwise the full segment duration.
            // It is the end time handed back to SetTimecode.
            endSync = nearSyncLine.IsSynced ? nearSyncLine.SyncInfo.VideoTimeRange.Begin : segment.Duration;
            var range = new TimeRange(endSync, endSync);
            nearSyncLine.SyncInfo = nearSyncLine.IsSynced
                ? nearSyncLine.SyncInfo.WithVideoTimeRange(new TimeRange(range.Begin, nearSyncLine.SyncInfo.VideoTimeRange.End))
                : nearSyncLine.SyncInfo.WithVideoTimeRange(range);

            // update the unsynced lines (don't update if they have a video id value; this implies some were in the problem area &
            // they've been already synched - don't update these -- they're synced)
            var begin = lineIndex + 1;
            // Lines strictly between this line and the anchor share the zero-length range at
            // endSync.
            var count = nearSyncLine.LineIndex - begin;
            foreach (var ln in allLines.Skip(begin).Take(count))
            {
                ln.SyncInfo = ln.SyncInfo.WithVideoTimeRange(range);
            }

            // after the above completes, last page line to set is that of the first line:
            firstPageLine = allLines.Skip(lineIndex + 1).FirstOrDefault().Item.PageLine;

            return new PageLineRange(firstPageLine, firstPageLine);
        }

        public async Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(
            IReadOnlyList<ITranscriptLineViewModel> lines,
            IReadOnlyList<ITranscriptSegmentViewModel> segments)
        {
            // The range builders below index lines[0] and the last line, so an empty list has to
            // return before them.
            if (lines.Count == 0)
            {
                // empty document: nothing to validate
                return new();
            }

            var problems = new List<ITranscriptSyncProblemViewModel>();

            // Segment ranges are worked out before the problem checks, and all the checks read the
            // same synced limits.
            var segmentLimitsByPageLineRange = GetSegmentsByPageLineRange(lines);
            var segmentLimits = GetSegmentsByPageLineRangeSynched(segmentLimitsByPageLineRange, lines);

            var multiSegmentRangeProblems = FindLineSegmentSyncMultiRangeProblems(segmentLimits, lines);
            problems.AddRange(multiSegmentRangeProblems);

            var outOfOrderSegmentProblems = FindLineSegmentSyncOutOfOrderProblems(segmentLimits, lines);
            problems.AddRange(outOfOrderSegmentProblems);

            var missingSyncSegmentProblems = FindLineSegmentMissingProblems(segmentLimits, lines, segments);
            problems.AddRange(missingSyncSegmentProblems);
            
            var outOfSyncProblems = FindLineTimecodeSyncProblems(segmentLimits, lines);
            problems.AddRange(outOfSyncProblems);

            // Segment limits and segment begins are updated only after every problem has been
            // collected.
            UpdateSegmentLimits(segmentLimits, segmentLimitsByPageLineRange, lines, segments);

            SetSegmentBegin(lines);

            // Problems are attached to lines last, once the segment data they refer to is up to
            // date.
            await AssignProblems(problems, lines); // <-- segment out of sync with transcript occurs here

            return problems;
        }

        private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRange(IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            var lastLineVM = lines[lines.Count - 1];
            var firstPageLine = lines[0].Item.PageLine;
            var currSegBarcodeId = lines[0].SyncInfo.SegmentBarcodeId;

            var prevSegBarcodeId = currSegBarcodeId;
            var prevLineVM = lines[0];

            var dict = new Dictionary<PageLineRange, int>();
            foreach (var lineVM in lines.Skip(1))
            {
                // Consecutive lines with the same segment barcode id form one range. Lines with id
                // 0 stay in the current range. Example: ids 1,1,2,2 give L1–L2→1 and L3–L4→2.
                var setWithLast = lineVM == lastLineVM;
                var setWithIt = lineVM.SyncInfo.SegmentBarcodeId != 0 && lineVM.SyncInfo.SegmentBarcodeId != prevSegBarcodeId;
                var addLast = setWithIt || setWithLast;
                if (addLast)
                {
                    var seg = setWithIt ? prevLineVM.Item.PageLine : lineVM.Item.PageLine;
                    // Dictionary.Add throws if the same page/line range is added twice.
                    dict.Add(new PageLineRange(firstPageLine, seg), prevSegBarcodeId);

                    prevSegBarcodeId = lineVM.SyncInfo.SegmentBarcodeId;
                    firstPageLine = lineVM.Item.PageLine;

                    // When the last line starts a new segment, it gets a single-line range of its
                    // own so that segment is still recorded.
                    if (setWithIt && setWithLast)
                    {
                        dict.Add(new PageLineRange(lineVM.Item.PageLine, lineVM.Item.PageLine), lineVM.SyncInfo.SegmentBarcodeId);
                        prevSegBarcodeId = lineVM.SyncInfo.SegmentBarcodeId;
                        firstPageLine = lineVM.Item.PageLine;
                    }
                }

                prevLineVM = lineVM;
            }

            return dict;
        }
        #endregion
    }
}
