/*
 * Details for a change to logging, holding the active log aspects and the aspects added and
 * removed. Each array is stored as comma-joined enum names and parsed back on load. The summary
 * shows the same arrays as humanized text.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using Humanizer;

namespace OblaRo.Models;

public class LoggingActivityDetails : ActivityDetails<LoggingActivityDetails>
{
    #region Methods

    /// <summary>
    /// With two active aspects X and Y and Added holding Y, this returns "[X,Y] ( +Y)"; the space
    /// after the parenthesis comes from the prefix on each change part. With nothing added or
    /// removed, only the bracketed list remains.
    /// </summary>
    public override string GetSummary()
    {
        string result = $"[{LogAspectsToString(Activities, true)}]";

        string changes = "";
        if (Added.Length > 0)
        {
            changes += $" +{LogAspectsToString(Added, true)}";
        }
        if (Removed.Length > 0)
        {
            changes += $" -{LogAspectsToString(Removed, true)}";
        }
        if (!string.IsNullOrWhiteSpace(changes))
        {
            result += $" ({changes})";
        }
        return result;
    }

    public override CaseActivityType GetActivityCode()
        => CaseActivityType.Logging;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<LoggingActivityDetails>()
            .Add(nameof(Activities), r => LogAspectsToString(r.Activities), (r, v) => r.Activities = StringToLogAspects(v))
            .Add(nameof(Added), r => LogAspectsToString(r.Added), (r, v) => r.Added = StringToLogAspects(v))
            .Add(nameof(Removed), r => LogAspectsToString(r.Removed), (r, v) => r.Removed = StringToLogAspects(v));
    }

    /// <summary>
    /// With friendly set, each name is turned into readable words through Humanizer. Otherwise the
    /// enum's ToString name is used.
    /// </summary>
    private static string LogAspectsToString(LogAspect[] values, bool friendly = false) 
        => OblaRo.Extensions.StringExtensions.Join(values.SelectToArray(v => friendly ? v.Humanize() : v.ToString()), ",");

    private static LogAspect[] StringToLogAspects(string value)
    {
        // Tokens that fail Enum.TryParse are dropped rather than throwing. An empty string splits
        // into one empty token, which fails to parse and yields an empty array.
        var enumStrings = value.Split(',');
        List<LogAspect> result = [];

        foreach (var s in enumStrings)
        {
            if (Enum.TryParse(s, out LogAspect aspect))
            {
                result.Add(aspect);
            }
        }
        
        return [.. result];
    }

    #endregion Methods

    #region Properties

    public LogAspect[] Activities { get; set; } = Array.Empty<LogAspect>();

    public LogAspect[] Added { get; set; } = Array.Empty<LogAspect>();

    public LogAspect[] Removed { get; set; } = Array.Empty<LogAspect>();

    #endregion Properties
}
