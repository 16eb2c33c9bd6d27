/*
 * Timeline scenes keep an optional date range, color, title, description and style in serializable
 * attributes. GetTimelineInfo resolves these into a non-null info object, filling gaps from
 * defaults and from the attached record. The label and the color and date-range helpers all read
 * that resolved view, and a script's range is the envelope of its scenes' valid ranges.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Models;

/// <summary>
/// Every property is nullable; null means unset, and GetTimelineInfo then substitutes a default or
/// a value taken from the attachment.
/// </summary>
public class TimelineSceneAttributes : SceneAttributes<TimelineSceneAttributes>
{
    public DateTimeRange? DateRange { get; set; }
    public Color? Color { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public TimelineItemStyle? Style { get; set; }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<TimelineSceneAttributes>()
            .Add(r => r.DateRange, (r, v) => r.DateRange = v)
            .Add(r => r.Color, (r, v) => r.Color = v)
            .Add(r => r.Title, (r, v) => r.Title = v)
            .Add(r => r.Description, (r, v) => r.Description = v)
            .Add(r => r.Style, (r, v) => r.Style = v);
    }
}

public class TimelineScene : SceneBase<TimelineScene, TimelineSceneAttributes, TimelineScript>
{
    public TimelineScene(IDataContext dataContext) : base(MediaType.TimelineScene, dataContext) { }

    /// <summary>
    /// Builds a barcode, begin-time and title label only when the resolved range is valid and an
    /// attachment exists, otherwise the base label; the settings, defaulted when null, reach only
    /// the base label.
    /// </summary>
    public override string GetLabel(IMediaLabelSettings? labelSettings = null)
    {
        if (labelSettings is null)
        {
            var defaultSettings = new MediaTreeSettings();
            defaultSettings.SetDefaults();
            labelSettings = defaultSettings;
        }

        var timelineInfo = this.GetTimelineInfo();

        if (!timelineInfo.DateRange.IsValid || Attachment is not { } attachment)
            return base.GetLabel(labelSettings);

        var timestamp = timelineInfo.DateRange.Begin.ToTranscriptDateTimeString();
        return $"{Barcode} ({timestamp} - {timelineInfo.Title})";
    }
}

public interface ITimelineSceneInfo : ISceneInfo
{
    DateTimeRange DateRange { get; set; }
    Color Color { get; set; }
    string Title { get; set; }
    string? Description { get; set; }
    TimelineItemStyle? Style { get; set; }
}

/// <summary>
/// These defaults are what GetTimelineInfo keeps when neither the attributes nor the attachment
/// supply a value.
/// </summary>
public class TimelineSceneInfo : ITimelineSceneInfo
{
    public DateTimeRange DateRange { get; set; } = DateTimeRange.Empty;
    public Color Color { get; set; } = new Color("#047d85");
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DatabaseId SceneId { get; set; }
    public TimelineItemStyle? Style { get; set; }
}

public static class TimelineSceneExtensions
{
    /// <summary>
    /// Both color helpers share this threshold, so a color dark enough for white title text also
    /// gets a lightened secondary color.
    /// </summary>
    private const float TextBrightnessThreshold = 0.66f;
    private const float SecondaryColorLuminanceLightenRatio = 0.66f;
    private const float SecondaryColorLuminanceDarkenRatio = -0.33f;

    public static Color GetTitleTextColor(this ITimelineSceneInfo info) =>
        Colors.GetPerceivedBrightness(info.Color) >= TextBrightnessThreshold
            ? Colors.Black
            : Colors.White;

    public static Color GetSecondaryColor(this ITimelineSceneInfo info)
    {
        if (Colors.GetPerceivedBrightness(info.Color) < TextBrightnessThreshold)
        {
            // Lightens by 66% of the remaining headroom: luminance 0.4 gives 0.4 + 0.6 × 0.66 =
            // 0.796.
            var ratio = (1 - info.Color.Luminance) * SecondaryColorLuminanceLightenRatio;
            return Colors.SetLuminance(info.Color, info.Color.Luminance + ratio);
        }

        // Darkens by a third of the current luminance: 0.8 gives 0.8 − 0.264 = 0.536.
        var diff = info.Color.Luminance * SecondaryColorLuminanceDarkenRatio;
        return Colors.SetLuminance(info.Color, info.Color.Luminance + diff);
    }

    /// <summary>
    /// A null scene yields pure defaults with an empty SceneId.
    /// </summary>
    public static ITimelineSceneInfo GetTimelineInfo(this TimelineScene? scene)
    {
        var info = new TimelineSceneInfo();
        var attributes = scene?.GetAttributes();

        info.DateRange = attributes?.DateRange ?? info.DateRange;
        info.Color = attributes?.Color ?? info.Color;
        // Title falls back from attribute title to attachment name, Bates number for IL2Media,
        // barcode, then empty; only null falls through, so an empty name stops the chain.
        info.Title = attributes?.Title ?? scene?.Attachment?.Name ?? (scene?.Attachment as IL2Media)?.BatesNumber ?? scene?.Attachment?.Barcode ?? info.Title;
        info.Description = attributes?.Description ?? info.Description;
        info.Style = attributes?.Style ?? info.Style;
        info.SceneId = scene?.DatabaseId ?? DatabaseId.Empty;

        return info;
    }

    public static DateTimeRange GetDateRange(this TimelineScript script)
    {
        if (script.ChildCount == 0)
            return DateTimeRange.Empty;

        // The result spans the earliest begin to the latest end, gaps included: children 1–3 and
        // 5–8 give 1–8; invalid ranges are dropped.
        var ranges = script.Children
            .Select(c => c.GetDateRange())
            .Where(r => r.IsValid)
            .ToArray();

        if (ranges.Length == 0)
            return DateTimeRange.Empty;

        var begin = ranges.Min(r => r.Begin);
        var end = ranges.Max(r => r.End);
        return new DateTimeRange(begin, end);
    }

    /// <summary>
    /// Resolves the whole info just to read its range, so an unset attribute gives Empty.
    /// </summary>
    public static DateTimeRange GetDateRange(this TimelineScene scene) => scene.GetTimelineInfo().DateRange;
}
