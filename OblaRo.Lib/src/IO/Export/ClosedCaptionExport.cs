/*
 * Writes closed captions for designations that subclasses read from the repository, laying each
 * designation's transcript lines end to end on a new timeline that starts at zero. Export calls
 * WriteHeader once, WriteLine once per caption, then WriteFooter; subclasses supply the line
 * format and may override the no-op header and footer. Caption numbers start at 1 and run across
 * all designations. Highlighters are passed on only when the settings enable highlighter colours.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Export;

public abstract class ClosedCaptionExport<TRecord> : TextFile, IExportToFile
    where TRecord : IMediaRecord
{
    public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

    protected abstract Task<List<Designation>> GetDesignations(IRepositoryReadContext repo);

    protected abstract void WriteLine(TranscriptLine line, Highlighter highlighter, int lineNumber, TimeRange range, System.IO.StreamWriter writer);

    protected ClosedCaptionExport(TRecord record, string outputPath, IExportContext exportContext) : this(ReadOnlyArray.AsReadOnlyArrayOf(record), outputPath, exportContext)
    {
    }

    protected ClosedCaptionExport(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext) : base(outputPath, exportContext.FileManager)
    {
        Records = records;
        ExportContext = exportContext;
        // DisplayName falls back to an empty string when Filename is null.
        DisplayName = Filename ?? String.Empty;
    }

    public async Task Export(IExecutionStatus status)
    {
        var designations = await ExportContext.Repository.Read(r => GetDesignations(r));

        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

        // override whatever is there
        if (File.Exists(Path))
        {
            // A failed delete is ignored, and the StreamWriter below creates or overwrites the
            // file either way.
            try { File.Delete(Path); }
            catch { }
        }

        using var writer = new StreamWriter(Path);

        // use highlighter colors only if the export has been configured for them
        var highlighters = ExportContext.Settings.UseHighlighterColorForClosedCaptions ? ExportContext.Highlighters : ReadOnlyArray<Highlighter>.Empty;

        TimeSpan currentTranscriptTime = TimeSpan.Zero;
        var lineNumber = 1;

        WriteHeader(highlighters, writer);

        foreach (var designation in designations)
        {
            // find first transcript line that ends after the designation begins
            var transcriptLines = designation.GetDesignationLines();
            var designationTimeRange = designation.TimeRange;
            // Lines that stop at or before the designation's start are skipped. A designation with
            // no later line writes nothing and does not advance the output timeline.
            var startingLine = transcriptLines
                .Where(l => l.VideoStopTime > designationTimeRange.Begin)
                .FirstOrDefault();

            if (startingLine != null)
            {
                var firstLineIndex = transcriptLines.IndexOf(startingLine);
                // This is null when no highlighter matches the designation, or when colours are
                // off and the list is empty.
                Highlighter highlighter = highlighters.FirstOrDefault(h => h.AutoId == designation.Limit.HighlighterId);

                // The designation takes up its full Duration on the output timeline, starting
                // where the previous designation ended.
                TimeRange originTimeRange = new TimeRange(currentTranscriptTime, currentTranscriptTime + designation.Duration);

                var transcriptTime = originTimeRange.Begin;
                var videoTime = designationTimeRange.Begin;
                foreach (var line in transcriptLines.Skip(firstLineIndex))
                {
                    // Truncate the line so that it does not stretch past originTimeRange.End.
                    var durationLeftInOrigin = originTimeRange.End - transcriptTime;
                    // Example: a designation starts at video 10s and lasts 5s, and its lines stop
                    // at 12s and 20s. The first caption is 0–2s. The second would last 8s but is
                    // clamped to the 3s left, giving 2–5s.
                    var durationLeftInLine = line.VideoStopTime - videoTime;
                    if (durationLeftInLine > durationLeftInOrigin)
                        durationLeftInLine = durationLeftInOrigin;
                    var lineTimeRange = new TimeRange(transcriptTime, transcriptTime + durationLeftInLine);

                    WriteLine(line, highlighter, lineNumber, lineTimeRange, writer);

                    lineNumber++;
                    transcriptTime += durationLeftInLine;
                    // The next line's length is measured from where this line stopped in the
                    // video.
                    videoTime = line.VideoStopTime;
                }

                // The next designation starts at this one's end even if its lines covered less
                // time.
                currentTranscriptTime = originTimeRange.End;
            }
        }

        WriteFooter(writer);
    }

    virtual protected void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer) { }

    virtual protected void WriteFooter(StreamWriter writer) { }

    public IReadOnlyArray<TRecord> Records { get; }

    public IExportContext ExportContext { get; }

    public string DisplayName { get; }
}
