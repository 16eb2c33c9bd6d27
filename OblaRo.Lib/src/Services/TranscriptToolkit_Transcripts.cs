using System.ComponentModel;
using System.IO;

using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Utils;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit, INotify, INotifyPropertyChanged
    {
        private static List<DepositionSegmentDto> CreateSegmentDtos(IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            List<DepositionSegmentDto> list = new ();
            int currentSegmentBarcodeId = 0;
            TimeSpan offset = TimeSpan.Zero;

            //
            // If the first line (lines[0]) has a page/line number greater than
            // the first segment (segments[0]), then we need to fix that segment.
            // The reason we only check to see if the first line has a page/line
            // number greater than the first segment and not also check each subsequent
            // line is because of how we're calculating/setting the begin page/line
            // value of each segment.
            //
            // This step was added after we discovered a situation where lines in the
            // middle of page 10 had timecodes assigned but they were all part of segment 2.
            // (Segment 1 wasignored.)  When all was said-and-done, the CreateSegmentDtos()
            // method returned an empty list.  The transcript was unprintable.  This should
            // fix this issue.  If the FIRST line is located after its segment range then
            // everything gets changed to match the begin page/line.
            //
            if (lines.Count > 0)
            {
                var pgLn = lines[0].Item.PageLine;
                // The first segment with a non-empty range need not be segments[0]. Its begin is
                // moved to the first line whenever the two differ, whether the begin is earlier or
                // later.
                ITranscriptSegmentViewModel? firstSegment = segments.FirstOrDefault(s => !s.PageLineRange.IsEmpty);
                if (firstSegment is not null)
                {
                    if (firstSegment.PageLineRange.Begin != pgLn)
                    {
                        firstSegment.PageLineRange = new PageLineRange(pgLn, firstSegment.PageLineRange.End);
                    }
                }
            }

            foreach (ITranscriptSegmentViewModel segment in segments)
            {
                // The id is incremented before use, so ids run 1..n in collection order. It also
                // means Skip(currentSegmentBarcodeId) below passes over this segment and every one
                // before it.
                currentSegmentBarcodeId++;

                segment.Item.BarcodeId = currentSegmentBarcodeId;
                segment.Item.Limit.SegmentBarcodeId = currentSegmentBarcodeId;

                if (!segment.PageLineRange.IsEmpty)
                {
                    // The end pageline value is controlled by the segment that follows.  In this loop,
                    // it's possible that the values we're calling "next" have not been updated, so
                    // this value for the end pageline may end up getting overridden in the next
                    // loop iteration.

                    // If there is another segment after this one, use that segment's start pageline as the
                    // current segment's end pageline.  (The current segment's end pageline is inclusive.)
                    // However, if there is not another segment after this one because this is the last
                    // segment in the collection, use the timecode of the last line to supply the end
                    // pageline for this segment.
                    var nextSegment = segments.Skip(currentSegmentBarcodeId).FirstOrDefault(s => !s.PageLineRange.IsEmpty && s != segment);

                    // Segments with empty ranges are skipped when looking for the next one. The
                    // last non-empty segment ends at the last line.
                    PageLine endPgLn;
                    if (nextSegment is not null)
                    {
                        int nextPageLineIndex = lines.FindLineIndex(nextSegment.PageLineRange.Begin);
                        // The next segment may not begin on the very first line, because the line
                        // just before its begin becomes this segment's inclusive end.
                        Guard.IsTrue(nextPageLineIndex > 0, nameof(nextPageLineIndex));
                        endPgLn = lines[nextPageLineIndex - 1].Item.PageLine;
                    }
                    else
                    {
                        Guard.IsTrue(lines.Count > 0, "hasLines");
                        endPgLn = lines[lines.Count-1].Item.PageLine;
                    }

                    if (segment.PageLineRange.End != endPgLn)
                    {
                        segment.PageLineRange = new PageLineRange(segment.PageLineRange.Begin, endPgLn);
                    }
                }

                lines.CorrectSyncTimes();

                TranscriptLineDto[] transcriptLines = CreateTranscriptLineDtos(segment, lines);

                // A zero Limit duration means the segment's own duration is used and its limit is
                // placed right after the previous segments. Example: durations of 90 s and 120 s
                // give limits of 0–90 s and 90–210 s.
                TimeSpan duration = segment.Item.Limit.Duration;
                if (duration == TimeSpan.Zero)
                {
                    duration = segment.Duration;

                    segment.Item.Limit.StartTime = offset;
                    segment.Item.Limit.StopTime = offset + duration;
                }
                offset += duration;

                // Times here are relative to the segment's own file: start is always 0 and stop is
                // its duration in seconds.
                DepositionSegmentDto segmentDto = new()
                {
                    Id = segment.Item.Limit.SegmentBarcodeId,
                    Filename = segment.Item.Filename,
                    StartTime = 0f,
                    StopTime = duration.TotalSeconds,
                    FirstPgLn = segment.PageLineRange.BeginPgLn,
                    LastPgLn = segment.PageLineRange.EndPgLn,
                    TranscriptLines = transcriptLines,
                };

                list.Add(segmentDto);
            }

            return list;
        }

        public static TranscriptLineDto[] CreateTranscriptLineDtos(ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            // An empty line list or an empty segment range yields an empty array. A range whose
            // ends are not among the lines throws.
            if (allLines.Count == 0 || segment.PageLineRange.IsEmpty)
            {
                return [];
            }
            var startIndex = allLines.FindLineIndex(segment.PageLineRange.Begin);
            var endIndex = allLines.FindLineIndex(segment.PageLineRange.End);
            if (startIndex < 0 || endIndex < 0)
            {
                throw new ArgumentException("Segment page/line range is not valid for the lines provided.");
            }
            // Both ends are inclusive: a begin at index 10 and an end at index 24 give 15 lines.
            int count = (endIndex - startIndex) + 1;
            var dtoList = new List<TranscriptLineDto>(capacity: count);
            // Besides building DTOs, this writes the segment, sync flag, video id and video range
            // back into each line's item.
            foreach (ITranscriptLineViewModel model in allLines.Skip(startIndex).Take(count))
            {
                model.Segment = segment.Item;
                model.Item.IsSynched = model.IsSynched;
                model.Item.VideoId = segment.Item.Limit.SegmentBarcodeId;
                model.Item.VideoRange = model.SyncInfo.VideoTimeRange;

                TranscriptLineDto lineDto = new(model.Item);
                dtoList.Add(lineDto);

                // The modified flag is cleared only after the line's DTO has been built.
                var syncInfo = model.SyncInfo;
                if (syncInfo.IsModified)
                {
                    model.SyncInfo = syncInfo.Unmodified();
                }
            }

            return [.. dtoList];
        }

        public static DepositionSegmentDto CreateSegmentDtoUnsynched(IReadOnlyList<TranscriptLine>? lines = null)
        {
            // Null lines give MinValue bounds and null TranscriptLines. An empty list gives
            // MinValue bounds and an empty array.
            var min = lines?.Select(l => l.PageLine).DefaultIfEmpty(PageLine.MinValue).Min() ?? PageLine.MinValue;
            var max = lines?.Select(l => l.PageLine).DefaultIfEmpty(PageLine.MinValue).Max() ?? PageLine.MinValue;

            TranscriptLineDto[]? linesDto = lines?.Select(l => new TranscriptLineDto(l)).ToArray();

            DepositionSegmentDto segmentDto = new()
            {
                Id = 1,
                Filename = Constants.FilenameNoSync,
                StartTime = 0f,
                StopTime = 0f,
                FirstPgLn = min.PgLn,
                LastPgLn = max.PgLn,
                TranscriptLines = linesDto,
            };

            return segmentDto;
        }

        bool ITranscriptToolkit.TryLoadTranscriptDto(Deposition depo, out TranscriptDto? dto, bool doNotCopyToRecords)
        {
            return TryLoadTranscriptDto(depo, out dto, doNotCopyToRecords);
        }

        public static bool TryLoadTranscriptDto(Deposition depo, out TranscriptDto? dto, bool doNotCopyToRecords = false)
        {
            dto = null;

            string? filePath = depo?.Transcript?.GetAbsoluteFilePath();
            // File.Exists returns false for null, so a missing deposition, transcript or path also
            // returns false.
            if (!File.Exists(filePath))
            {
                return false;
            }

            dto = filePath.Load<TranscriptDto>();
            // With doNotCopyToRecords, the deposition is left untouched.
            if (!doNotCopyToRecords)
            {
                dto.CopyTo(depo!);
            }

            return dto is not null;
        }

        public void SaveTranscriptDto(TranscriptDto dto, Transcript transcript, int maxBackupCount = 0)
        {
            string xmlPath = transcript.GetAbsoluteFilePath()!;
            SaveTranscriptDto(xmlPath, dto, maxBackupCount);
        }

        public void SaveTranscriptDto(string xmlPath, TranscriptDto dto, int maxBackupCount = 0)
        {
            // The new content is written to a free temp path first, so the existing transcript is
            // replaced only after the whole file is written.
            string tempFilePath = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath + ".tmp")!;
            dto.Save(tempFilePath, DataContext.FileManager);

            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(xmlPath);
            var extension = Path.GetExtension(xmlPath);

            var directoryName = Path.GetDirectoryName(xmlPath);

            var backupMarker = "backup";
            var firstAvailableBackupPath = default(string);

            var transcriptBackups = Directory.EnumerateFiles(directoryName!, fileNameWithoutExt + "_" + backupMarker + "*" + extension, SearchOption.TopDirectoryOnly);

            // Old backups are pruned and a new backup path is chosen when backups already exist
            // or a positive count is given. With neither, the backup path stays null. Files are sorted newest first,
            // and Skip(maxBackupCount - 1) leaves room for the backup the replace adds. With 3
            // allowed and 5 on disk, the 2 newest stay, 3 are deleted, and the replace brings the
            // total back to 3. A count of 0 or 1 deletes every existing backup, because Skip
            // treats a negative count as zero.
            if (transcriptBackups.Count() > 0 || maxBackupCount > 0)
            {
                //reduce backup count if greater than specified no.
                var backupsToDelete = transcriptBackups
                                    .Select(f => new FileInfo(f))
                                    .OrderByDescending(f => f.LastWriteTime)
                                    .Skip(maxBackupCount - 1)
                                    .ToList();

                foreach (var item in backupsToDelete)
                {
                    File.Delete(item.FullName);
                }

                firstAvailableBackupPath = DataContext.FileManager.GetFirstAvailableFilePath(xmlPath.Replace(extension, "_" + backupMarker + extension))!;
            }

            // A first save has no target to replace, so the temp file is simply moved into place.
            if (File.Exists(xmlPath))
            {
                FileManager.Replace(tempFilePath, xmlPath, firstAvailableBackupPath);
            }
            else
            {
                File.Move(tempFilePath, xmlPath);
            }
        }

        /// <summary>
        /// Only the sync state changes. Each line keeps its video time range and segment id.
        /// </summary>
        public Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
            {
                foreach (ITranscriptLineViewModel line in lines)
                {
                    TimeRange timeRange = line.SyncInfo.VideoTimeRange;
                    line.SyncInfo = TranscriptLineSyncInfo.Unsynched(timeRange, line.SyncInfo.SegmentBarcodeId);
                }
            });
        }

        /// <summary>
        /// Backward propagation runs first and forward supplies syncEnd. The synced line then spans
        /// from syncBegin to the begin of the next synced line in this segment, or to the segment's
        /// duration if none follows.
        /// </summary>
        public async Task SetTimecode(TimeSpan syncBegin, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
        {
            PropagateTimecodeBackward(syncBegin, line, segment, allLines);
            PropagateTimecodeForward(out TimeSpan syncEnd, line, segment, allLines);

            int segmentBarcodeId = segment.Item.Limit.SegmentBarcodeId;

            // syncEnd is the next synced line's begin, so a syncBegin later than that fails this
            // check.
            Guard.IsTrue(syncBegin <= syncEnd, "areTimecodesInOrder");

            //
            // If syncBegin is equal to syncEnd, this TimeRange will be considered empty (IsEmpty == true).
            //
            line.SyncInfo = TranscriptLineSyncInfo.Synched(new TimeRange(syncBegin, syncEnd), segmentBarcodeId, 0f, userSynched: true);
            await ValidateSync(allLines, allSegments);
        }

        private static PageLineRange PropagateTimecodeBackward(TimeSpan pos, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            // Assign timecodes to the lines between the line that was just synched and the
            // previous line that has a synch value assigned.  On the first pass, we don't
            // know where the last line is that has a timecode assigned, so this could go all the
            // way to the top of the document.
            int startIndex = line.LineIndex;

            // This finds the nearest earlier synced line without problems in this segment. Failing
            // that, it takes the earliest such line regardless of sync, so a first pass reaches
            // the segment's top.
            ITranscriptLineViewModel? previousSyncLine = allLines.Take(startIndex)
                .Reverse()
                .FirstOrDefault(l => l.IsSynched && !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);
            previousSyncLine ??= allLines.Take(startIndex)
                .FirstOrDefault(l => !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);

            // This is the line just before the synced one. For the line at index 0, the Take above
            // is empty, so the method has already no predecessor and returns early.
            ITranscriptLineViewModel? nextSyncLine = allLines
                .Skip(startIndex - 1)
                .FirstOrDefault();

            if (previousSyncLine == null || nextSyncLine == null)
            {
                return PageLineRange.Empty;
            }

            PageLine endPgLin = nextSyncLine.Item.PageLine;

            TimeRange sync = new (pos, pos);
            // A synced predecessor keeps its begin and is stretched to end at pos. An unsynced one
            // is collapsed onto pos like the gap lines.
            if (previousSyncLine.IsSynched)
            {
                previousSyncLine.SyncInfo = previousSyncLine.SyncInfo.WithVideoTimeRange(new TimeRange(previousSyncLine.SyncInfo.VideoTimeRange.Begin, sync.End));
            }
            else
            {
                previousSyncLine.SyncInfo = previousSyncLine.SyncInfo.WithVideoTimeRange(sync);
            }

            int fromIndex = previousSyncLine.LineIndex + 1;
            int toIndex = line.LineIndex;
            int count = toIndex - fromIndex;
            foreach (ITranscriptLineViewModel model in allLines.Skip(fromIndex).Take(count))
            {
                model.SyncInfo = model.SyncInfo.WithVideoTimeRange(sync);
            }

            return new PageLineRange(previousSyncLine.Item.PageLine, endPgLin);
        }

        private static PageLineRange PropagateTimecodeForward(out TimeSpan endSync, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines)
        {
            // Assign timecodes to the index immediately following the line that was just synched,
            // up to the next line that has a synch timecode previously assigned.  On the first
            // pass (new document), we don't have any other lines that have timecodes assigned,
            // so this could theoretically go on to the last line in the document.
            int startIndex = line.LineIndex;

            // This value is kept when no later line of this segment is found, so the synced line
            // then runs to the segment's end.
            endSync = segment.Duration;

            // This finds the nearest later synced line without problems in this segment. Failing
            // that, it takes the last such line, so a first pass reaches the segment's end.
            ITranscriptLineViewModel? nextSyncLine = allLines.Skip(startIndex + 1)
                .FirstOrDefault(l => l.IsSynched && !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId)
                ?? allLines.Skip(startIndex + 1)
                .LastOrDefault(l => !l.SyncInfo.HasProblems && l.SyncInfo.SegmentBarcodeId == segment.Item?.Limit?.SegmentBarcodeId);

            ITranscriptLineViewModel? endLine = allLines
                .Skip(startIndex + 1)
                .FirstOrDefault()
                ;

            if (endLine == null || nextSyncLine == null)
            {
                return PageLineRange.Empty;
            }

            PageLine startPgLn = endLine.Item.PageLine;
            PageLine endPgLn = nextSyncLine.Item.PageLine;

            endSync = nextSyncLine.IsSynched is true ? nextSyncLine.SyncInfo.VideoTimeRange.Begin : segment.Duration;


            TimeRange sync2 = new TimeRange(endSync, endSync);
            // The begin is rewritten to endSync, which is already this line's own begin, so its
            // range stays as it was.
            if (nextSyncLine.IsSynched)
            {
                nextSyncLine.SyncInfo = nextSyncLine.SyncInfo.WithVideoTimeRange(new TimeRange(sync2.Begin, nextSyncLine.SyncInfo.VideoTimeRange.End));
            }
            else
            {
                nextSyncLine.SyncInfo = nextSyncLine.SyncInfo.WithVideoTimeRange(sync2);
            }

            int fromIndex = startIndex + 1;
            int toIndex = nextSyncLine.LineIndex;
            int count = toIndex - fromIndex;
            foreach (ITranscriptLineViewModel model in allLines.Skip(fromIndex).Take(count))
            {
                model.SyncInfo = model.SyncInfo.WithVideoTimeRange(sync2);
            }

            endPgLn = endLine.Item.PageLine;

            return new PageLineRange(startPgLn, endPgLn);
        }

        public async Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(IReadOnlyList<ITranscriptLineViewModel> lines, IReadOnlyList<ITranscriptSegmentViewModel> segments)
        {
            // The grouping below reads lines[0] and the last line, so an empty list must return
            // before it.
            if (lines.Count == 0)
            {
                return new List<ITranscriptSyncProblemViewModel>();
            }

            List<ITranscriptSyncProblemViewModel> problems = new ();

            Dictionary<PageLineRange, int> segmentsByPageLine = GetSegmentsByPageLineRange(lines);

            Dictionary<PageLineRange, int> segmentsByPageLineSynched = GetSegmentsByPageLineRangeSynched(segmentsByPageLine, lines);

            List<ITranscriptSyncProblemViewModel> multiSegmentSyncProblems = FindLineSegmentSyncMultiRangeProblems(segmentsByPageLineSynched, lines);
            problems.AddRange(multiSegmentSyncProblems);

            List<ITranscriptSyncProblemViewModel> outOfOrderSyncProblems = FindLineSegmentSyncOutOfOrderProblems(segmentsByPageLineSynched, lines);
            problems.AddRange(outOfOrderSyncProblems);

            List<ITranscriptSyncProblemViewModel> missingSyncProblems = FindLineSegmentMissingProblems(segmentsByPageLineSynched, lines, segments);
            problems.AddRange(missingSyncProblems);

            List<ITranscriptSyncProblemViewModel> timecodeProblems = FindLineTimecodeSyncProblems(segmentsByPageLineSynched, lines);
            problems.AddRange(timecodeProblems);

            // Problems are gathered from the groupings before segment limits and begins are
            // updated.
            UpdateSegmentLimits(segmentsByPageLineSynched, segmentsByPageLine, lines, segments);

            SetSegmentBegin(lines);

            await AssignProblems(problems, lines);

            return problems;
        }

        /// <summary>
        /// This splits the lines into consecutive runs, keyed by page/line range, with each run's
        /// barcode id as the value. A barcode of 0 never starts a run; such lines join the current
        /// one. Example: barcodes 1,1,0,2,2 give L1–L3 → 1 and L4–L5 → 2. A single line gives an
        /// empty dictionary because the loop never runs.
        /// </summary>
        private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRange(IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            ITranscriptLineViewModel last = lines[lines.Count - 1];

            PageLine begin = lines[0].Item.PageLine;
            int barcodeId = lines[0].SyncInfo.SegmentBarcodeId;
            ITranscriptLineViewModel lastModel = lines[0];

            Dictionary<PageLineRange, int> segmentsByPageLine = new ();

            foreach (ITranscriptLineViewModel model in lines.Skip(1))
            {
                bool isLastModel = model == last;
                bool isDifferentBarcode = model.SyncInfo.SegmentBarcodeId != 0 && model.SyncInfo.SegmentBarcodeId != barcodeId;
                if (isDifferentBarcode || isLastModel)
                {
                    // A barcode change closes the run at the previous line. Reaching the last line
                    // closes the run with that line included.
                    PageLine end = isDifferentBarcode ? lastModel.Item.PageLine : model.Item.PageLine;
                    segmentsByPageLine.Add(new PageLineRange(begin, end), barcodeId);

                    barcodeId = model.SyncInfo.SegmentBarcodeId;
                    begin = model.Item.PageLine;

                    // When the last line also changes barcode, it forms its own one-line run.
                    if (isDifferentBarcode && isLastModel)
                    {
                        segmentsByPageLine.Add(new PageLineRange(model.Item.PageLine, model.Item.PageLine), model.SyncInfo.SegmentBarcodeId);
                        barcodeId = model.SyncInfo.SegmentBarcodeId;
                        begin = model.Item.PageLine;
                    }
                }
                lastModel = model;
            }

            return segmentsByPageLine;
        }
    }
}
