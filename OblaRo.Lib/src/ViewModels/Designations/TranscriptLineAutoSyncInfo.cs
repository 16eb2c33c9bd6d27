using OblaRo.Models;
using OblaRo.Extensions;
using System.Collections;

namespace OblaRo.ViewModels.Designations;

public class TranscriptLineAutoSyncInfo
{
    /// <summary>
    /// Start time for the line: first word's match, else the previous line's end, else the first
    /// audible word's match. The fallback flag is cleared on the neighbour call so the two lines
    /// never recurse back and forth.
    /// </summary>
    private Nullable<TimeSpan> GetSyncBegin(bool allowFallbackToPreviousLineSyncEnd)
    {
        // is there a word in this line with sync info?
        var firstMatchedWord = this.Words.FirstOrDefault()?.MatchedWord;
        if (firstMatchedWord is { } fm)
        {
            return fm.Begin;
        }

        // if no words in line had sync info, try to get sync info from nearest code lines
        if (allowFallbackToPreviousLineSyncEnd && Line.LineIndex > 0)
        {
            if (AllLines[Line.LineIndex-1].GetSyncEnd(allowFallbackToNextLineSyncBegin:false) is { } restored)
            {
                return restored;
            }
        }

        firstMatchedWord = this.Words.FirstOrDefault(w => w.IsInaudible is false)?.MatchedWord;
        if (firstMatchedWord is { } fm2)
        {
            return fm2.Begin;
        }

        return null;
    }

    /// <summary>
    /// Mirror of GetSyncBegin using the last word and the next line; the final fallback reads
    /// the last audible word's end.
    /// </summary>
    private Nullable<TimeSpan> GetSyncEnd(bool allowFallbackToNextLineSyncBegin)
    {
        // is there a word in this line with sync info?
        var firstMatchedWord = this.Words.LastOrDefault()?.MatchedWord;
        if (firstMatchedWord is { } fm)
        {
            return fm.End;
        }

        // if no words in line had sync info, try to get sync info from nearest code lines
        if (allowFallbackToNextLineSyncBegin && Line.LineIndex < AllLines.Count-1)
        {
            if (AllLines[Line.LineIndex+1].GetSyncBegin(allowFallbackToPreviousLineSyncEnd:false) is { } restored2)
            {
                return restored2;
            }
        }

        firstMatchedWord = this.Words.LastOrDefault(w => w.IsInaudible is false)?.MatchedWord;
        if (firstMatchedWord is { } fm2)
        {
            return fm2.End;
        }

        return null;
    }

    /// <summary>
    /// A line with no words counts as inaudible.
    /// </summary>
    public bool IsInaudible => Words.Count == 0 || Words.All(w => w.IsInaudible);

    /// <summary>
    /// LineIndex is used as a position in this list, so it must hold every line in index order.
    /// </summary>
    public IReadOnlyList<TranscriptLineAutoSyncInfo> AllLines { get; }
    public string                                    PageLine => Line.PageLine;

    public           int        LineIndex          => Line.LineIndex;
    public           int        WordCount          => Words.Count;
    public List<TranscriptWordSyncInfo> Words { get; } = new();

    public           TranscriptLine        Item             => Line.Item;
    public ITranscriptLineViewModel      Line             { get; }
    public IEnumerable<TranscribedRemark> Remarks          => Words.Select(w => w.MatchedWord?.Remark).WhereNotNull().Distinct();

    public TranscriptLineAutoSyncInfo(ITranscriptLineViewModel line, IReadOnlyList<TranscriptLineAutoSyncInfo> allLines)
    {
        AllLines = allLines;
        Line     = line;
    }

    public override string ToString() => $"{{{PageLine} {Words.ToWordString()}}}";

    public float MatchScore { get; set; }
}
