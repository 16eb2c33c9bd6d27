/*
 * Converts a deposition, with its transcript and video segments, to and from its XML form. On
 * read, CopyTo(Deposition) first fills the transcript through CopyTo(Transcript), which handles
 * date, sync info and the filtered, ordered lines. It then rebuilds the segment children, reusing
 * those whose barcode matches and laying the segment times end to end. On write, Create takes
 * transcript fields from the model, and each DepositionSegmentDto reloads its lines from the
 * transcript file on disk when that file exists. The async Create loads the children from the
 * repository before building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.Utils;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using static OblaRo.Services.TranscriptLineExtensions;

namespace OblaRo.Dto
{
    public class DepositionDto : DataTransferObject<Deposition>
    {
        public DepositionDto()
        {
        }

        /// <summary>
        /// Stores the flag as text via ToYesNull. CopyTo later compares it case-insensitively with
        /// true.ToYesNo().
        /// </summary>
        public DepositionDto(bool isNonDepoTranscript)
        {
            this.IsNonDepoTranscript = isNonDepoTranscript.ToYesNull();
        }

        /// <summary>
        /// Each segment is written as a repeated "depoVideo" element with no wrapper element.
        /// </summary>
        [XmlElement("depoVideo")] public DepositionSegmentDto[] Segments { get; set; }

        [XmlAttribute("mediaId")] public string MediaId { get; set; }

        [XmlAttribute("depoLastName")] public string DepoLastName { get; set; }

        [XmlAttribute("depoFirstName")] public string DepoFirstName { get; set; }

        [XmlAttribute("date")] public string Date { get; set; }

        [XmlAttribute("time")] public string Time { get; set; }

        [XmlAttribute("linesPerPage")] public int LinesPerPage { get; set; }

        /// <summary>
        /// The XML attribute is named isTrialTranscript but feeds IsNonDepoTranscript. It holds
        /// yes/no text, not a bool.
        /// </summary>
        [XmlAttribute("isTrialTranscript")] public string IsNonDepoTranscript { get; set; }

        /// <summary>
        /// With no attribute mapping, these are serialized as child elements under their property
        /// names.
        /// </summary>
        public TranscriptSyncInfoDto SyncInfo { get; set; }
        public TranscriptSyncInfoDto[] SyncHistory { get; set; }

        /// <summary>
        /// The deepCopy flag is passed on to CopyTo(Transcript) as its sortByPageLine argument.
        /// </summary>
        public override void CopyTo(Deposition destination, bool deepCopy = false)
        {
            var transcript = destination.Transcript ?? destination.CreateTranscript();
            this.CopyTo(transcript, deepCopy);

            if (transcript.SyncInfo != null)
            {
                var attribs = destination.Attributes;
                var attribSyncInfo = attribs?.SyncInfo;
                // The attribute copy is replaced only when it is missing or older. For example,
                // attributes synched at 10:00 and a transcript synched at 11:00 take the
                // transcript's info, but a 12:00 attribute copy is kept.
                if (attribSyncInfo == null || attribSyncInfo.SynchedOn < transcript.SyncInfo.SynchedOn)
                {
                    destination.GetAttributes().SyncInfo = transcript.SyncInfo;
                }
            }

            destination.Transcript = transcript;
            // The name falls back to an id built from names, date and time when MediaId is blank.
            // Id is then set equal to Name.
            destination.Name = !string.IsNullOrWhiteSpace(this.MediaId)
                ? this.MediaId
                : Deposition.FormatId(this.DepoFirstName, this.DepoLastName, this.Date, this.Time);
            destination.Id = destination.Name;
            // This only ever sets the attribute to true. A non-matching value leaves any earlier
            // true in place.
            if (this.IsNonDepoTranscript?.ToLower() == true.ToYesNo())
            {
                destination.GetAttributes().IsNonDepoTranscript = true;
            }

            var segments = this.Segments;
            // A missing depoVideo list removes all segment children and skips the filename update.
            if (segments == null)
            {
                destination.Children.Clear();
                return;
            }

            var depoSegments = new List<DepositionSegment>();
            // The offset is the summed duration of the segments already placed, so each segment
            // follows the one before. Segment 1 at 0–120 stays 0–120. Segment 2 at 0–90 becomes
            // 120–210, and the offset then reaches 210.
            double offset = 0;
            // Barcode numbers are positional and start at 1. Null entries are skipped before the
            // increment, so they use up no number.
            int barcodeNumber = 1;
            var existingSegments = destination.Children.ReadOnly;
            foreach (var segmentDto in segments)
            {
                if (segmentDto == null)
                {
                    continue;
                }

                // Reusing the child with the same barcode keeps that model object. A new child is
                // created only when no child with that barcode exists.
                var depoSegment = existingSegments.FirstOrDefault(d => d.BarcodeId == barcodeNumber)
                                  ?? destination.CreateChild();
                segmentDto.CopyTo(depoSegment);
                depoSegment.Limit.Start += offset;
                depoSegment.Limit.Stop += offset;
                depoSegment.BarcodeId = barcodeNumber;
                depoSegment.DisplayOrder = barcodeNumber;
                depoSegment.AdmittedOn = destination.AdmittedOn;
                depoSegments.Add(depoSegment);
                if (depoSegments.Count == 1)
                {
                    // The deposition takes the filename of the first non-null segment.
                    destination.Filename = depoSegment.Filename;
                }

                offset += depoSegment.Limit.Stop - depoSegment.Limit.Start;
                barcodeNumber++;
            }

            // Only the rebuilt list is passed to SetItems, so children whose barcodes lie past the
            // new count are not in it.
            destination.Children.SetItems(depoSegments.AsReadOnlyArray());
            destination.Children.ReassignDisplayOrder();
        }

        /// <summary>
        /// Fills date, deponent, sync info and lines. When sortByPageLine is true, lines are sorted
        /// by page-line, though in a long list only when their numbering breaks sequence.
        /// </summary>
        public void CopyTo(Transcript destination, bool sortByPageLine)
        {
            DateTime? transcriptDate = null;
            if (TranscriptToolkit.TryParseTranscriptDate(this.Date, out var transcriptDateOnly))
            {
                transcriptDate = transcriptDateOnly;
            }

            if (!string.IsNullOrWhiteSpace(this.Time))
            {
                // The time is parsed by prefixing a fixed placeholder date, and only its TimeOfDay
                // is used when a date exists. With no parsable date, a Time of "14:30" gives that
                // placeholder date at 14:30.
                if (TranscriptToolkit.TryParseTranscriptDate("0001-01-01 " + this.Time, out var time))
                {
                    if (transcriptDate == null)
                    {
                        transcriptDate = time;
                    }
                    else
                    {
                        transcriptDate = transcriptDate + time.TimeOfDay;
                    }
                }
            }

            destination.Date = transcriptDate;
            destination.Deponent = TranscriptToolkit.JoinName(this.DepoFirstName, this.DepoLastName);
            destination.LinesPerPage = this.LinesPerPage;

            // Assigned only when TryCreate succeeds. Otherwise the destination keeps its current
            // sync info, and the same holds for history below.
            if (SyncInfo.TryCreate(out var syncInfo))
            {
                destination.SyncInfo = syncInfo;
            }

            if (SyncHistory.TryCreateEach(out var syncHistory))
            {
                destination.SyncHistory = syncHistory;
            }

            var segments = this.Segments;
            if (segments != null && segments.Length > 0)
            {
                var transcriptLines = new List<TranscriptLine>();
                foreach (var depositionSegmentDto in segments)
                {
                    if (!depositionSegmentDto.TranscriptLines.TryCreateEach(out var lines))
                    {
                        continue;
                    }

                    // Lines are kept only with a positive page and a line number from 1 to 99. A
                    // segment whose lines fail TryCreateEach adds nothing.
                    transcriptLines.AddRange(lines.Where(d => d.Line > 0 && d.Page > 0 && d.Line <= 99));
                }

                if (transcriptLines.Count > 0)
                {
                    if (sortByPageLine)
                    {
                        if (transcriptLines.Count > this.LinesPerPage)
                        {
                            sortByPageLine = false;
                            for (var i = 0; i < transcriptLines.Count; i++)
                            {
                                var line = transcriptLines[i];
                                var prevLine = i == 0 ? 0 : transcriptLines[i - 1].Line;
                                if (line.Line > 1 && line.Line != (prevLine + 1))
                                {
                                    sortByPageLine = true;
                                    break;
                                }
                            }
                        }

                        if (sortByPageLine)
                        {
                            // PgLn is the combined page-line key, so the order runs by page and
                            // then by line.
                            transcriptLines.Sort((x, y) => Comparer<int>.Default.Compare(x.PageLine.PgLn, y.PageLine.PgLn));
                        }
                    }

                    // Sync times are corrected on the final order, before the indexes and rounding
                    // below.
                    transcriptLines.CorrectSyncTimes();
                    for (int i = 0; i < transcriptLines.Count; i++)
                    {
                        var transcriptLine = transcriptLines[i];
                        // The index is the position after filtering and sorting, so it always runs
                        // 0..Count-1 with no gaps.
                        transcriptLine.Index = i;
                        var start = transcriptLine.VideoStartTime.Round(1);
                        var stop = transcriptLine.VideoStopTime.Round(1);
                        transcriptLine.VideoStartTime = start;
                        transcriptLine.VideoStopTime = stop;
                    }

                    destination.Lines.SetItems(transcriptLines.AsReadOnlyArray());
                    // The range spans the first and last lines of the final order, which are the
                    // lowest and highest only when sorted.
                    destination.PageLineRange = new PageLineRange(transcriptLines.First().PageLine,
                        transcriptLines.Last().PageLine);
                }
            }

            // A default is set only when no filename came from elsewhere.
            if (destination.Filename == null)
            {
                destination.SetDefaultFilename();
            }
        }

        /// <summary>
        /// Transcript fields are filled only when a transcript exists. Segments and MediaId are
        /// always set. The segment list is passed in, so it may differ from the deposition's own
        /// children.
        /// </summary>
        public static DepositionDto Create(Deposition deposition, IReadOnlyList<DepositionSegment> segments,
            IFileManager fileManager)
        {
            var result = new DepositionDto();
            var transcript = deposition.Transcript;
            if (transcript != null)
            {
                // SplitToFirstLastName returns first name at index 0 and last name at index 1.
                var depoName = TranscriptToolkit.SplitToFirstLastName(transcript.Deponent, true);
                result.DepoFirstName = depoName[0];
                result.DepoLastName = depoName[1];
                result.Date = transcript.Date.ToTranscriptDateString();
                result.Time = transcript.Date.ToTranscriptTimeString();
                result.LinesPerPage = transcript.LinesPerPage;
                // Missing attributes count as false.
                result.IsNonDepoTranscript = (deposition.Attributes?.IsNonDepoTranscript ?? false).ToYesNo();
                result.SyncInfo = Dto.Create(transcript.SyncInfo);
                result.SyncHistory = Dto.CreateEach(transcript.SyncHistory);
            }

            result.Segments = segments.SelectToArray(s => new DepositionSegmentDto(s, deposition, fileManager));
            result.MediaId = deposition.Id;

            return result;
        }

        public static async Task<DepositionDto> Create(Deposition source, IRepositoryReadContext repo,
            IFileManager fileManager)
        {
            // The children must be loaded before they are read. Otherwise the synchronous overload
            // would see whatever is already in memory.
            await source.LoadChildren(repo);
            return Create(source, source.Children.ReadOnly, fileManager);
        }
    }

    public class DepositionSegmentDto : DataTransferObject<DepositionSegment>
    {
        [XmlAttribute("ID")] public int Id { get; set; }

        /// <summary>
        /// A new segment defaults to the no-sync filename and to untuned start and stop.
        /// </summary>
        [XmlAttribute("filename")] public string Filename { get; set; } = Constants.FilenameNoSync;

        [XmlAttribute("startTime")] public double StartTime { get; set; }

        [XmlAttribute("stopTime")] public double StopTime { get; set; }

        [XmlAttribute("firstPGLN")] public int FirstPgLn { get; set; }

        [XmlAttribute("lastPGLN")] public int LastPgLn { get; set; }

        [XmlAttribute("startTuned")] public string StartTuned { get; set; } = false.ToYesNo();

        [XmlAttribute("stopTuned")] public string StopTuned { get; set; } = false.ToYesNo();

        [XmlElement("depoLine")] public TranscriptLineDto[] TranscriptLines { get; set; }

        public DepositionSegmentDto()
        {
        }

        public DepositionSegmentDto(DepositionSegment segment, Deposition deposition, IFileManager fileManager)
        {
            // try to fetch the segment from the actual deposition
            // that way we have the lines associated with the segment
            var transcript = deposition.Transcript;
            var path = transcript?.GetAbsoluteFilePath();
            if (transcript != null && fileManager.IsFile(path))
            {
                var dto = XmlUtil.Load<TranscriptDto>(path);
                // Only the first deposition in the file is searched, matched on the segment's
                // barcode id. With no match, lines stay null and times stay 0.
                var s = dto.Depositions?.FirstOrDefault()?.Segments?.FirstOrDefault(s => s.Id == segment.Limit.SegmentBarcodeId);
                s?.CopyTo(this);
            }

            // Applied after the file copy so that Id and Filename come from the model, not from
            // the saved file.
            this.Id = segment.Limit.SegmentBarcodeId;
            this.Filename = segment.Filename;
        }

        public override void CopyTo(DepositionSegment destination, bool deepCopy = false)
        {
            destination.Filename = this.Filename;
            destination.BarcodeId = this.Id;
            var limit = destination.Limit ?? destination.CreateLimit();
            int pgLn = this.FirstPgLn;
            int lastPgLn = this.LastPgLn;
            // Values under 100 are moved onto page 1. FirstPgLn 5 becomes 105, and 0 becomes 100
            // and then 101 after the bump below. 300 becomes 301.
            if (pgLn < 100)
            {
                pgLn += 100;
            }

            if (lastPgLn < 100)
            {
                lastPgLn += 100;
            }

            // if the page line is 1st of page (100, 200...) bump it by 1 to starting at 101, 201, etc
            // if it is 1st line of last page, bump it by 1
            if (pgLn % 100 == 0)
            {
                pgLn += 1;
            }
            if (lastPgLn % 100 == 0)
            {
                lastPgLn += 1;
            }

            limit.FirstPgLn = pgLn;
            limit.LastPgLn = lastPgLn;

            limit.SegmentBarcodeId = this.Id;
            limit.Start = this.StartTime;
            limit.Stop = this.StopTime;
            // Only text equal to true.ToYesNo(), in any case, counts as tuned. Null or any other
            // text gives false.
            limit.IsStartTuned = string.Equals(this.StartTuned, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
            limit.IsStopTuned = string.Equals(this.StopTuned, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
            destination.Limit = limit;
        }

        /// <summary>
        /// With deepCopy, Clone copies the array but shares its TranscriptLineDto elements. Without
        /// it, both objects share the same array.
        /// </summary>
        public void CopyTo(DepositionSegmentDto destination, bool deepCopy = false)
        {
            destination.Id = this.Id;
            destination.Filename = this.Filename;
            destination.StartTime = this.StartTime;
            destination.StopTime = this.StopTime;
            destination.FirstPgLn = this.FirstPgLn;
            destination.LastPgLn = this.LastPgLn;
            destination.StartTuned = this.StartTuned;
            destination.StopTuned = this.StopTuned;
            destination.TranscriptLines =
                deepCopy ? (TranscriptLineDto[])this.TranscriptLines?.Clone() : this.TranscriptLines;
        }
    }
}
