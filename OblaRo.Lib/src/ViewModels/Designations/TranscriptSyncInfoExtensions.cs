/*
 * Helpers over word sync lists: joining word texts with single spaces, and spanning page/line from
 * the first word's line to the last word's.
 */
using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations;

public static class TranscriptSyncInfoExtensions
{
    public static string ToWordString(this IReadOnlyList<TranscriptWordSyncInfo> list)
    {
        return list.Select(i=>i.Text).Join(" ");
    }
    public static PageLineRange GetPageLineRange(this IReadOnlyList<TranscriptWordSyncInfo> list)
    {
        // An empty list yields PageLineRange.Empty.
        if (list.Count == 0)
        {
            return PageLineRange.Empty;
        }
        else
        {
            return new PageLineRange(list[0].Line.Item.PageLine, list[^1].Line.Item.PageLine);
        }
    }
}
