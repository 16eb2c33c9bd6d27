/*
 * Writes captions in SRT format: each transcript line becomes a block of its sequence number, a
 * start and end time line, the text (wrapped in a font colour tag when a highlighter is given),
 * then a blank line.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.IO;

namespace OblaRo.IO.Export;

public abstract class ClosedCaptionSrtExport<TRecord> : ClosedCaptionExport<TRecord>
    where TRecord : IMediaRecord
{
    public ClosedCaptionSrtExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    public ClosedCaptionSrtExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    protected override void WriteLine(TranscriptLine line, Highlighter highlighter, int lineNumber, TimeRange range, StreamWriter writer)
    {
        // The number comes from the base export, which counts from 1 across all designations.
        writer.WriteLine(lineNumber);
        // Times use a comma before the milliseconds, for example 00:01:05,250.
        writer.WriteLine($"{range.Begin:hh\\:mm\\:ss\\,fff} --> {range.End:hh\\:mm\\:ss\\,fff}");
        if (highlighter != null)
        {
            // The highlighter colour's hex text is used directly as the font colour.
            writer.WriteLine($"<font color=\"{highlighter.Color.Hex}\">{line.Text}</font>");
        }
        else
        {
            writer.WriteLine(line.Text);
        }
        // The blank line separates this block from the next one.
        writer.WriteLine();
    }
}
