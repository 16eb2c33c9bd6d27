using System.Globalization;
using System.Text;
using OblaRo.Collections;

namespace OblaRo.Transcripts;

/// <summary>
/// The lines an alignment produced, in transcript order.
/// </summary>
public sealed class Transcription
{
    public Transcription(IEnumerable<TranscribedLine> lines)
    {
        Lines = lines.ToReadOnly();
    }

    /// <summary>
    /// One row a line with a header row: page:line, segment, synced, score, video and transcript
    /// begin and end in seconds, and the line's words.
    /// </summary>
    public string ToCsv()
    {
        var csv = new StringBuilder("pageline,segment,synced,score,video_begin,video_end,transcript_begin,transcript_end,words");
        foreach (var line in Lines)
        {
            csv.Append(Str.Nl)
               .Append(line.PageLine).Append(',')
               .Append(line.SegmentBarcodeId.ToString(CultureInfo.InvariantCulture)).Append(',')
               .Append(line.IsSynced ? '1' : '0').Append(',')
               .Append(line.Score.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
               .Append(Seconds(line.VideoRange.Begin)).Append(',')
               .Append(Seconds(line.VideoRange.End)).Append(',')
               .Append(Seconds(line.TranscriptRange.Begin)).Append(',')
               .Append(Seconds(line.TranscriptRange.End)).Append(',')
               .Append('"').Append(string.Join(" ", line.Words.Select(w => w.TranscriptText)).Replace("\"", "\"\"")).Append('"');
        }

        return csv.ToString();
    }

    private static string Seconds(TimeSpan time) => time.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);

    public IReadOnlyArray<TranscribedLine> Lines { get; }
}
