/*
 * Formats closed captions as WebVTT. The header is WEBVTT followed by one STYLE block per
 * highlighter that sets cue text colour for a class. Each cue is numbered, has hh:mm:ss.fff
 * timings, and its text is wrapped in that class when it has a highlighter.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.IO;

namespace OblaRo.IO.Export;

public abstract class ClosedCaptionVttExport<TRecord> : ClosedCaptionExport<TRecord>
    where TRecord : IMediaRecord
{
    public ClosedCaptionVttExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    public ClosedCaptionVttExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    protected override void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer)
    {
        writer.WriteLine("WEBVTT");
        writer.WriteLine();

        if (highlighters.Count > 0)
        {
            foreach (var highlighter in highlighters)
            {
                writer.WriteLine("STYLE");
                // The doubled braces write literal braces into the CSS.
                writer.WriteLine($"::cue(.{GetSafeCssClassName(highlighter)}) {{");
                writer.Write($"  color: {highlighter.Color.Hex}");
                writer.WriteLine("}");
                writer.WriteLine();
            }
        }
    }

    protected override void WriteLine(TranscriptLine line, Highlighter highlighter, int lineNumber, TimeRange range, StreamWriter writer)
    {
        writer.WriteLine(lineNumber);
        // The colons and dot are escaped because TimeSpan custom formats require it, so 65.25s is
        // written as 00:01:05.250.
        writer.WriteLine($"{range.Begin:hh\\:mm\\:ss\\.fff} --> {range.End:hh\\:mm\\:ss\\.fff}");
        if (highlighter != null)
        {
            writer.WriteLine($"<c.{GetSafeCssClassName(highlighter)}>{line.Text}</c>");
        }
        else
        {
            writer.WriteLine(line.Text);
        }
        writer.WriteLine();
    }

    /// <summary>
    /// The same name is built from Id for both the style and the cue, so Id 7 gives hl-7 in both
    /// places.
    /// </summary>
    static private string GetSafeCssClassName(Highlighter highlighter) => $"hl-{highlighter.Id}";
}
