/*
 * Writes captions in SAMI format: the base Export calls WriteHeader once, then WriteLine for each
 * transcript line on the output timeline, then WriteFooter. Each caption becomes a SYNC element
 * keyed by its start in milliseconds, holding an ENCC-class paragraph that is coloured when the
 * designation's highlighter is passed in.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.IO;

namespace OblaRo.IO.Export;

/// <summary>
/// Still abstract: a concrete subclass supplies Clone and GetDesignations for its record type.
/// </summary>
public abstract class ClosedCaptionSamiExport<TRecord> : ClosedCaptionExport<TRecord>
    where TRecord : IMediaRecord
{
    public ClosedCaptionSamiExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    public ClosedCaptionSamiExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    /// <summary>
    /// Closes the BODY and SAMI elements that WriteHeader left open, so it must run after the last
    /// caption.
    /// </summary>
    protected override void WriteFooter(StreamWriter writer)
    {
        writer.WriteLine("  </BODY>");
        writer.WriteLine("</SAMI>");
    }

    protected override void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer)
    {
        writer.WriteLine("<SAMI>");
        writer.WriteLine("  <HEAD>");
        writer.WriteLine("    <TITLE></TITLE>");
        writer.WriteLine("    <SAMIParam>");
        // Declares Start values as milliseconds, matching the value WriteLine writes.
        writer.WriteLine("      Metrics { time: ms; }");
        writer.WriteLine("      Spec { MSFT: 1.0; }");
        writer.WriteLine("    </SAMIParam > ");
        writer.WriteLine("    <STYLE TYPE=\"text/css\">");
        writer.WriteLine("      <!--");
        writer.WriteLine("      P { font-family: sans-serif; color: white; }");
        // Every caption paragraph written by WriteLine names this ENCC class.
        writer.WriteLine("      .ENCC { Name:English; lang: en-US; SAMIType: CC; }");
        writer.WriteLine("      -->");
        writer.WriteLine("    </STYLE>");
        writer.WriteLine("  </HEAD>");
        writer.WriteLine("  <BODY>");
    }

    protected override void WriteLine(TranscriptLine line, Highlighter highlighter, int lineNumber, TimeRange range, StreamWriter writer)
    {
        if (highlighter != null)
        {
            // Two-digit hex per channel, for example R=255, G=128, B=0 gives FF8000.
            var hexColor = $"{highlighter.Color.R:X2}{highlighter.Color.G:X2}{highlighter.Color.B:X2}";
            // SAMI uses only a start time in milliseconds; each caption stays until the next SYNC,
            // so range.End is not written.
            writer.WriteLine("\t  <SYNC Start={0}><P Class=ENCC Style=\"color: {1};\"><FONT Color=\"#{2}\">{3}",
                (long)range.Begin.TotalMilliseconds, hexColor, hexColor, line.Text);
        }
        else
        {
            // The cast truncates fractional milliseconds, so a start of 1500.7 ms is written as
            // 1500.
            writer.WriteLine("\t  <SYNC Start={0}><P Class=ENCC>{1}",
                (long)range.Begin.TotalMilliseconds, line.Text);
        }
    }
}
