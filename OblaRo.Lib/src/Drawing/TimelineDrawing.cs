/*
 * Draws a pannable horizontal timeline: tick lines with alternating date-labelled bars, and for
 * each entry in Entries a marker line, a title, an optional description, a date label and a
 * selectable TimelineSceneDrawing background. Dates map to x linearly through VisibleRange and
 * Bounds, anchored in content coordinates at DateAtContentOrigin. Panning only moves
 * ContentContainer's Layout.X, and the layout's Changed handler shifts VisibleRange to match.
 * Range, bounds and entry changes all go through UpdateChildren. It sets VisiblePointsPerSecond
 * first, then rebuilds the ticks (reusing existing tick drawings) and recreates every entry
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Services;
using TextWeight = OblaRo.Graphics.Text.TextWeight;

namespace OblaRo.Drawing;

public class TimelineDrawing : DrawingContainer
{
    public TimelineDrawing(ICanvasContext canvasContext) 
        : base(CreateDefaultStyle(), canvasContext)
    {
        // Panning and dragging are allowed on the timeline itself, but selecting it is not;
        // TimelineSceneDrawing sets CanUserSelect on the entry backgrounds.
        this.CanUserPan = true;
        this.CanUserDrag = true;
        this.CanUserSelect = false;

        // Add render destination and container for scenes
        this.DateAtContentOrigin = DateTime.MinValue;
        var fillStyle = new FilledStyle
        {
            Stroke = new Stroke { Brush = new SolidColorBrush("#1E243C"), Thickness = 2 },
            Fill = new SolidColorBrush("#FFF")
        };
        // A fixed 2000-by-3 stroked rectangle with a RangeLayout over the unit extent; ZIndex 10
        // draws it above the content container at ZIndex 1.
        var renderDest = new CanvasDrawing(
            fillStyle,
            new Rectangle(0, 0, 2000, 3))
        {
            Layout = new RangeLayout(new Extent(0, 0, 1, 1)),
            ZIndex = 10
        };
        this.ContentContainer = new TimelineContentContainer(canvasContext)
        {
            ZIndex = 1
        };
        this.TickContainer = new(canvasContext)
        {
            ZIndex = 1,
            AutoGenerateMask = false,
            Mask = null
        };
        // Items use ZIndex 2, so entry drawings draw above the tick container at ZIndex 1 inside
        // the content container.
        this.ItemContainer = new(canvasContext)
        {
            ZIndex = 2,
            AutoGenerateMask = false,
            Mask = null
        };
        this.ContentContainer.Children.Add(this.TickContainer);
        this.ContentContainer.Children.Add(this.ItemContainer);
        this.Children.Add(renderDest);
        this.Children.Add(this.ContentContainer);
        // From here on, content layout changes, such as PanContent setting X, make
        // HandleContentLayoutChanged recompute VisibleRange.
        this.ContentContainer.Layout.Changed += this.HandleContentLayoutChanged;

        this.Entries.ItemsChanged += this.HandleEntriesItemsChanged;
    }

    /// <summary>
    /// Linear inverse of DateToX: x's fraction across Bounds.Width picks the same fraction of
    /// VisibleRange. Example: range 10:00–11:00, Bounds.X 0, width 1200 and x 300 give 0.25, so
    /// 10:15. With transformFromContent, x is first shifted by the content offset into drawing
    /// coordinates. Returns DateTime.MinValue when the range is invalid or the bounds are empty; an
    /// x outside the bounds extrapolates past the range.
    /// </summary>
    public DateTime XToDate(float x, bool transformFromContent = false)
    {
        if (transformFromContent)
            x += this.ContentContainer.Layout.X;

        var range = this.VisibleRange;
        var bounds = this.Bounds;
        if (!range.IsValid || bounds.IsEmpty)
            return DateTime.MinValue;

        var rangeSeconds = range.Duration.TotalSeconds;
        var percent     = (x - bounds.X) / bounds.Width;
        var offset      = TimeSpan.FromSeconds(rangeSeconds * percent);
        return range.Begin + offset;
    }

    /// <summary>
    /// Maps a date linearly across VisibleRange onto Bounds. Example: range 10:00–11:00, Bounds.X
    /// 0, width 1200, 10:30 gives 600; with transformToContent and content X of -300 it gives 900.
    /// Returns 0 until VisiblePointsPerSecond is set (UpdateChildren or the layout handler) and the
    /// first tick build has fixed DateAtContentOrigin, so that order must hold before positions are
    /// meaningful.
    /// </summary>
    public float DateToX(DateTime d, bool transformToContent = false)
    {
        var pointsPerSecond = this.VisiblePointsPerSecond;
        var contentOrigin = this.DateAtContentOrigin;
        if (pointsPerSecond == 0 || contentOrigin == DateTime.MinValue)
            return 0;

        var range = this.VisibleRange;
        var bounds = this.Bounds;
        if (!range.IsValid || bounds.IsEmpty)
            return 0;

        // The fraction comes from VisibleRange; pointsPerSecond and contentOrigin above serve only
        // as guards.
        var offset = (float)((d - range.Begin).TotalSeconds / range.Duration.TotalSeconds);

        var x = bounds.X + offset * bounds.Width;
        if (transformToContent)
            x -= this.ContentContainer.Layout.X;

        return x;
    }

    /// <summary>
    /// Moves the content by subtracting relativeOffset.X from Layout.X and caps the result at half
    /// the layout width; there is no lower cap. Example: width 1000, X 400 and relative X -200 give
    /// 600, which is clamped to 500. Always returns true and leaves relativeOffset unchanged.
    /// </summary>
    public bool PanContent(ref Vector relativeOffset) 
    {
        var oldOffset = this.ContentContainer.Layout.X;
        var newOffset = oldOffset - relativeOffset.X;
        var containerWidth = this.ContentContainer.Transforms.LayoutSize.Width;

        // don't pan past 50% of the container width
        if (newOffset > containerWidth / 2) newOffset = containerWidth / 2;
        this.ContentContainer.Layout.X = newOffset;
        return true;
    }

    /// <summary>
    /// Clears every hover indicator first by passing the default id, then shows the select
    /// indicator only on the scene whose id matches. Calling with no id deselects all, unless a
    /// scene itself has the default id. Only TimelineSceneDrawing children of the item container
    /// are affected, and those are the entry backgrounds.
    /// </summary>
    public void SetSceneSelected(DatabaseId sceneId = default)
    {
        this.SetSceneHovered();
        foreach (var scene in this.ItemContainer.Children.OfType<TimelineSceneDrawing>())
        {
            var isSelected = scene.Info.SceneId == sceneId;
            scene.SetSelectIndicatorVisible(isSelected);
        }
    }

    /// <summary>
    /// Shows the hover indicator on the matching scene and hides it on every other; a selected
    /// scene still gets none, because SetHoverIndicatorVisible skips it.
    /// </summary>
    public void SetSceneHovered(DatabaseId sceneId = default)
    {
        foreach (var scene in this.ItemContainer.Children.OfType<TimelineSceneDrawing>())
        {
            var isHovered = scene.Info.SceneId == sceneId;
            scene.SetHoverIndicatorVisible(isHovered);
        }
    }

    /// <summary>
    /// The range is stored without validation; an invalid range makes UpdateChildren return early,
    /// so the previous drawings stay in place.
    /// </summary>
    public void SetVisibleRange(DateTimeRange range)
    {
        this.VisibleRange = range;
        this.UpdateChildren();
    }

    /// <summary>
    /// Width feeds the points-per-second scale, so any bounds change rebuilds ticks and entries.
    /// </summary>
    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();
        this.UpdateChildren();
    }


    // Tick drawing methods
    //-------------------------------------------------------------------------

    private void UpdateChildren()
    {
        // The scale is set before the ticks because DateToX returns 0 while VisiblePointsPerSecond
        // is zero. Example: width 1200 over one hour gives 1/3 point per second. Entry drawings
        // are created anew on every call, so hover and select indicators shown on the previous
        // scene drawings are not carried over.
        var range = this.VisibleRange;
        var bounds = this.Bounds;
        if (!range.IsValid || bounds.IsEmpty)
            return;

        this.VisiblePointsPerSecond = (float)(bounds.Width / range.Duration.TotalSeconds);
        this.UpdateTicks();

        // Add item entries
        var drawings = new List<CanvasDrawing>();
        foreach (var entry in this.Entries)
            drawings.AddRange(this.CreateEntryDrawings(entry));
        this.ItemContainer.Children.SetItems(drawings.AsReadOnlyArray());
    }

    /// <summary>
    /// Expects VisiblePointsPerSecond to have been set by UpdateChildren or the layout handler,
    /// since DateToX returns 0 before that and every tick would sit at x 0.
    /// </summary>
    public void UpdateTicks()
    {
        var range = this.VisibleRange;
        var bounds = this.Bounds;
        if (!range.IsValid || bounds.IsEmpty)
            return;

         // Add tick entries
        var tickDrawings = this.CreateTickDrawings(range, bounds);
        this.TickContainer.Children.SetItems(tickDrawings.AsReadOnlyArray());
    }

    /// <summary>
    /// Covers one extra range width before and after the visible range, so content panned by up to
    /// a full width still has ticks. Existing tick drawings are split into pools by shape type and
    /// reused through the Create helpers. Any left unused are removed from the tick container, and
    /// the caller installs the returned list.
    /// </summary>
    private List<CanvasDrawing> CreateTickDrawings(DateTimeRange range, Extent bounds)
    {
        var output = new List<CanvasDrawing>();

        var tickLineStyle = new StrokedStyle
        {
            Stroke = new Stroke { Brush = new SolidColorBrush("#2E344C"), Thickness = 1 }
        };
        var tickBarStyle1 = new FilledStyle
        {
            Fill = new SolidColorBrush("#FFFFFF")
        };
        var tickBarStyle2 = new FilledStyle
        {
            Fill = new SolidColorBrush("#D2D3D8")
        };
        var tickDateStyle = new TextStyle
        {
            Fill = new SolidColorBrush("#000"),
            Format =
            {
                FontFamily = "Source Sans Pro",
                FontSize = 16,
                Weight = TextWeight.SemiBold
            }
        };

        // Recomputed here as a double; it is used only to choose the interval.
        var pointsPerSecond = bounds.Width / range.Duration.TotalSeconds;
        var beginTime       = range.Begin - range.Duration;
        var endTime         = range.End + range.Duration;
        // GetTickInterval may move beginTime earlier to a round boundary, so the first tick can
        // start before Begin - Duration.
        var interval        = this.GetTickInterval(pointsPerSecond, ref beginTime, out var dateFormatDel);
        // The origin is fixed on the first tick build only and then kept, so later ranges map into
        // the same content coordinates.
        if (this.DateAtContentOrigin == DateTime.MinValue)
            this.DateAtContentOrigin = range.Begin;

        // Each Create helper takes drawings from the front of its pool and removes the ones it
        // reuses.
        var existingTickLines = this.TickContainer.Children.ReadOnly.Where(c => c.Shape is Line).ToList();
        var existingTickBars = this.TickContainer.Children.ReadOnly.Where(c => c.Shape is Rectangle).ToList();
        var existingTickDates = this.TickContainer.Children.ReadOnly.Where(c => c.Shape is TextBoundary).ToList();
        var tickIndex = 0;
        var prevTickDate = DateTime.MinValue;
        // The interval is either a threshold (0.1 s at the smallest) or the 3600 s default, so the
        // loop always advances. It runs for roughly three range widths divided by the interval.
        for (var currentTickDate = beginTime; currentTickDate <= endTime; currentTickDate += interval)
        {
            tickIndex++;
            var tickStartDate = currentTickDate;
            var tickEndDate = currentTickDate + interval;
            // Both edges are in content coordinates, so they stay put while panning changes
            // Layout.X.
            var tickStartX = this.DateToX(tickStartDate, true);
            var tickEndX = this.DateToX(tickEndDate, true);

            // Add tick start line
            output.Add(this.CreateTickLine(tickStartX, tickLineStyle, existingTickLines));

            // Add tick bar
            var barHeightMin = 20f; // min bar height
            // Half the padding goes on each side: tickStartX 100 and tickEndX 180 give a bar
            // starting at 100.2 with width 79.6, leaving 0.4 between neighbours.
            var interBarPadding = 0.40d; // total padding between current and next bar
            // On the first tick prevTickDate is MinValue, whose date differs, so that label uses
            // the longer form with the date wherever the formatter has one.
            var dateText = dateFormatDel(prevTickDate, tickStartDate);
            var textMetrics = this.CanvasContext.MediaProvider.GetTextMetrics(dateText, tickDateStyle.Format);
            var estimatedTickBarSize = textMetrics.Bounds.Size;
            // Bars grow to fit the label height but never go below 20.
            if (estimatedTickBarSize.Height > barHeightMin) barHeightMin = estimatedTickBarSize.Height;

            // tickIndex is 1 on the first pass, so odd ticks use tickBarStyle1 and even ones
            // tickBarStyle2.
            var tickBarStyle = tickIndex.IsEven() ? tickBarStyle2 : tickBarStyle1;
            // y is chosen so that y plus the height is always 225; a taller label lowers y instead
            // of moving that edge.
            var barBottom = 225f - barHeightMin;
            var barBounds = new Extent(
                (float)(tickStartX + interBarPadding / 2),
                barBottom,
                (float)(tickEndX - tickStartX - interBarPadding),
                barHeightMin);
            var barDrawing = this.CreateTickBar(barBounds, tickBarStyle, existingTickBars);
            output.Add(barDrawing);

            // Add tick date text
            var datePosition = barBounds.Center.X - estimatedTickBarSize.Width / 2;
            var dateBaseline = barBounds.Center.Y - estimatedTickBarSize.Height / 2 - 0.75f;
            var dateOffset = new Vector(datePosition, dateBaseline);
            var dateBounds = textMetrics.Bounds.Translate(dateOffset);
            var dateDrawing = this.CreateTickDate(dateText, dateBounds, tickDateStyle, existingTickDates);
            output.Add(dateDrawing);

            // Add tick end line
            if (tickEndDate > endTime)
                output.Add(this.CreateTickLine(tickEndX, tickLineStyle, existingTickLines));

            // Only the last tick, whose end passes endTime, adds a closing end line; every other
            // bar's right edge is the next tick's start line. The start date is kept so the next
            // label can drop the date when it falls on the same day.
            prevTickDate = tickStartDate;
        }

        // remove any unused drawings
        var leftoverDrawings = existingTickLines
            .Concat(existingTickBars)
            .Concat(existingTickDates)
            .ToReadOnly();
        // Whatever is still in the pools was not reused in this pass.
        this.TickContainer.Children.RemoveRange(leftoverDrawings);

        return output;
    }

    /// <summary>
    /// Picks the largest threshold strictly below the seconds that 240 points span, so ticks land
    /// less than 240 points apart. Example: 1/3 point per second gives 720 s, and the first smaller
    /// threshold is 600 s, which is 200 points. If no threshold is below (minSeconds at or under
    /// 0.1), the 3600 s default stays. beginTime is then truncated to the boundary that suits the
    /// interval, and a label formatter is returned.
    /// </summary>
    private TimeSpan GetTickInterval(double pointsPerSecond, ref DateTime beginTime, out Func<DateTime, DateTime, string> dateFormatDel)
    {
        // pick the first threshold below the minimum spacing between ticks
        var minPixels = 60 * 4;
        var minSeconds = minPixels / pointsPerSecond;
        var interval = TimeSpan.FromSeconds(3600);
        // Relies on TickIntervalThresholds being in descending order, so the first match is the
        // largest one below minSeconds.
        foreach (var intervalCandidate in TickIntervalThresholds)
        {
            if (minSeconds > intervalCandidate)
            {
                interval = TimeSpan.FromSeconds(intervalCandidate);
                break;
            }
        }

        // align to interval
        if (interval >= TimeSpan.FromDays(360))
        {
            // Branches are checked from coarse to fine. Truncation only moves beginTime earlier
            // and keeps its Kind; intervals of 360 days or more start on January 1 and show only
            // the year.
            beginTime = new(beginTime.Year, 1, 1, 0, 0, 0, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString("yyyy");
        }
        else if (interval >= TimeSpan.FromDays(30))
        {
            beginTime = new(beginTime.Year, beginTime.Month, 1, 0, 0, 0, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString("M/yyyy");
        }
        else if (interval >= TimeSpan.FromDays(1))
        {
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, 0, 0, 0, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString("M/d/yy");
        }
        else if (interval >= TimeSpan.FromHours(1))
        {
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, 0, 0, 0, beginTime.Kind);
            // These formatters drop the date when prev and curr fall on the same day. ToString
            // without a provider uses the current culture for the separators and the tt
            // designator.
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yy h:mm tt");
        }
        else if (interval >= TimeSpan.FromMinutes(5))
        {
            // Rounds the minute down to a multiple of 5: 10:37:12 becomes 10:35:00.
            var minutes = beginTime.Minute / 5 * 5;
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, minutes, 0, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yyyy h:mm tt");
        }
        else if (interval >= TimeSpan.FromMinutes(1))
        {
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, 0, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yy h:mm tt");
        }
        else if (interval >= TimeSpan.FromSeconds(30))
        {
            // Rounds the second down to a multiple of 30, so 10:37:42 becomes 10:37:30.
            var seconds = beginTime.Second / 30 * 30;
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, seconds, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt");
        }
        else if (interval >= TimeSpan.FromSeconds(10))
        {
            var seconds = beginTime.Second / 10 * 10;
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, seconds, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt");
        }
        else if (interval >= TimeSpan.FromSeconds(1))
        {
            beginTime = new(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, beginTime.Second, 0, beginTime.Kind);
            dateFormatDel = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt");
        }
        else
        {
            // Sub-second intervals leave beginTime unaligned and show only hour and minute.
            dateFormatDel = (prev, curr) => curr.ToString("h:mm tt");
        }

        return interval;
    }

    /// <summary>
    /// Reuses the front pooled text drawing when there is one, updating its text, points and style;
    /// removing it from the pool keeps it out of the leftover removal. The pool was filtered by
    /// shape type, so the type check matches its contents. New labels get ZIndex 11, above the bars
    /// at 9.
    /// </summary>
    private CanvasDrawing CreateTickDate(
        string dateText,
        Extent dateTextBounds,
        TextStyle dateTextStyle,
        List<CanvasDrawing> cache)
    {
        if (cache.Count > 0)
        {
            var cachedDrawing = cache[0];
            if (cachedDrawing.Shape is TextBoundary cachedShape)
            {
                cache.Remove(cachedDrawing);
                cachedShape.Text = dateText;
                cachedShape.SetPoints(dateTextBounds.ToPoints());
                dateTextStyle.CopyTo(cachedDrawing.Style);
                return cachedDrawing;
            }
        }

        var tickDateShape = new TextBoundary(dateTextBounds, dateText, dateTextStyle.Format);
        var tickDateDrawing = new TextDrawing(dateText)
        {
            ZIndex = 11,
            Shape = tickDateShape
        };
        dateTextStyle.CopyTo(tickDateDrawing.Style);
        return tickDateDrawing;
    }

    /// <summary>
    /// Same reuse pattern as CreateTickDate. A reused rectangle keeps the corner radius and ZIndex
    /// it already has, while a new bar gets radius 2 and ZIndex 9.
    /// </summary>
    private CanvasDrawing CreateTickBar(
        Extent barBounds,
        Style barStyle,
        List<CanvasDrawing> cache)
    {
        if (cache.Count > 0)
        {
            var cachedDrawing = cache[0];
            if (cachedDrawing.Shape is Rectangle cachedShape)
            {
                cache.Remove(cachedDrawing);
                cachedShape.SetPoints(barBounds.ToPoints());
                barStyle.CopyTo(cachedDrawing.Style);
                return cachedDrawing;
            }
        }

        var tickBarShape = new Rectangle(barBounds)
        {
            CornerRadius = new(2)
        };
        return new CanvasDrawing(barStyle, tickBarShape)
        {
            ZIndex = 9
        };
    }

    /// <summary>
    /// Vertical line at offsetX from y 3 to 202, taken from the pool when possible; new lines keep
    /// the default ZIndex.
    /// </summary>
    private CanvasDrawing CreateTickLine(float offsetX, Style tickStyle, List<CanvasDrawing> cache)
    {
        if (cache.Count > 0)
        {
            var cachedDrawing = cache[0];
            if (cachedDrawing.Shape is Line cachedShape)
            {
                cache.Remove(cachedDrawing);
                cachedShape.Head = new(offsetX, 3);
                cachedShape.Tail = new(offsetX, 202);
                tickStyle.CopyTo(cachedDrawing.Style);
                return cachedDrawing;
            }
        }

        var newShape = new Line(new Point(offsetX, 3), new Point(offsetX, 202));
        return new CanvasDrawing(tickStyle, newShape);
    }

    /// <summary>
    /// Builds fresh drawings for one entry, all anchored at its begin date in content coordinates.
    /// They are a 2-wide marker from y 58 to 200, the title at y 59 offset by the style padding (12
    /// for Rounded, 9 otherwise), an optional description 6 below the title, a background sized
    /// from the title, and a date label above the title. Unlike the ticks, nothing here is pooled.
    /// </summary>
    private List<CanvasDrawing> CreateEntryDrawings(ITimelineSceneInfo entry)
    {
        var drawings = new List<CanvasDrawing>();

        var entryTime = entry.DateRange.Begin;
        var entryX = this.DateToX(entryTime, true);
        var entryPadding = entry.Style == TimelineItemStyle.Rounded ? 12f : 9f;

        var lineShape = new Rectangle(entryX, 58, 2, 142)
        {
            CornerRadius = new(0),
        };
        var lineStyle = new FilledStyle()
        {
            Fill = new SolidColorBrush(entry.GetSecondaryColor()),
        };
        var lineDrawing = new CanvasDrawing(lineStyle, lineShape);
        drawings.Add(lineDrawing);

        // Add title text
        var titleMetrics = new TextStyle
        {
            Fill = new SolidColorBrush(entry.GetTitleTextColor()),
            Format =
            {
                FontFamily = "Source Sans Pro",
                FontSize = 16,
                Weight = TextWeight.Bold
            }
        };
        var titleText = entry.Title;
        var titleMetricsResult = this.CanvasContext.MediaProvider.GetTextMetrics(titleText, titleMetrics.Format);
        var titleOffset = new Vector(entryX + entryPadding, 59);
        var titleBounds = titleMetricsResult.Bounds.Translate(titleOffset);
        var titleShape = new TextBoundary(titleBounds, titleText, titleMetrics.Format);
        // Text at ZIndex 11 and the date label at 10 draw above the background at 9; the marker
        // line keeps the default.
        var titleTextDrawing = new CanvasDrawing(titleMetrics, titleShape)
        {
            ZIndex = 11,
        };
        drawings.Add(titleTextDrawing);

        // Add description text
        var entryDescription = entry.Description;
        // A null, empty or whitespace description adds no drawing, and the background is sized
        // from the title bounds either way.
        if (!string.IsNullOrWhiteSpace(entryDescription))
        {
            var descriptionMetrics = new TextStyle
            {
                Fill = new SolidColorBrush("#fff"),
                Format =
                {
                    FontFamily = "Source Sans Pro",
                    FontSize = 16,
                }
            };
            var descriptionMetricsResult = this.CanvasContext.MediaProvider.GetTextMetrics(entryDescription, descriptionMetrics.Format);
            var descriptionOffset = titleBounds.BottomLeft.Translate(0, 6).ToVector();
            var descriptionBounds = descriptionMetricsResult.Bounds.Translate(descriptionOffset);
            var descriptionShape = new TextBoundary(descriptionBounds, entryDescription, descriptionMetrics.Format);
            var descriptionDrawing = new CanvasDrawing(descriptionMetrics, descriptionShape)
            {
                ZIndex = 11,
            };
            drawings.Add(descriptionDrawing);
        }

        // add entry background
        var backgroundDrawings = this.CreateEntryBackground(entry, titleBounds);
        drawings.AddRange(backgroundDrawings);

        // Add datetime text
        var entryDateMetrics = new TextStyle
        {
            Fill = new SolidColorBrush("#fff"),
            Format =
            {
                FontFamily = "Source Sans Pro",
                FontSize = 16,
                Weight = TextWeight.Bold
            }
        };
        var entryDateText = entryTime.ToTranscriptDateTimeString(true);
        var entryDateMetricsResult = this.CanvasContext.MediaProvider.GetTextMetrics(entryDateText, entryDateMetrics.Format);
        // The date label is moved from the title offset toward smaller y by its natural line
        // height plus 7, so it sits above the title.
        var entryDateOffset = titleOffset.Translate(0, -entryDateMetricsResult.NaturalLineHeight - 7);
        var entryDateBounds = entryDateMetricsResult.Bounds.Translate(entryDateOffset);
        var entryDateShape = new TextBoundary(entryDateBounds, entryDateText, entryDateMetrics.Format);
        var entryDateDrawing = new CanvasDrawing(entryDateMetrics, entryDateShape)
        {
            ZIndex = 10,
        };
        drawings.Add(entryDateDrawing);

        return drawings;
    }

    private IEnumerable<CanvasDrawing> CreateEntryBackground(ITimelineSceneInfo entry, Extent titleBounds)
    {
        // Squared gets the squared background; every other style, Rounded included, falls through
        // to the rounded one.
        return entry.Style switch
        {
            TimelineItemStyle.Squared => this.CreateEntryBackgroundSquared(entry, titleBounds),
            _ => this.CreateEntryBackgroundRounded(entry, titleBounds),
        };
    }

    private IEnumerable<CanvasDrawing> CreateEntryBackgroundSquared(
        ITimelineSceneInfo info,
        Extent titleBounds)
    {
        var drawings = new List<CanvasDrawing>();

        // A plain rectangle with no corner radius around the title; wrapping it in a
        // TimelineSceneDrawing makes it the selectable and hoverable part of the entry.
        var entryBackground = titleBounds.Expand(new Thickness(7.5f, 0.5f, 8, 1.5f));
        var entryBackgroundShape = new Rectangle(entryBackground);
        var entryBackgroundStyle = new FilledStyle
        {
            Fill = new SolidColorBrush(info.Color),
            Stroke = new Stroke { Brush = new SolidColorBrush(info.GetSecondaryColor()), Thickness = 1 },
        };
        var entryIndicator = new TimelineSceneDrawing(entryBackgroundStyle, entryBackgroundShape, info)
        {
            ZIndex = 9
        };
        drawings.Add(entryIndicator);

        return drawings;
    }

    private IEnumerable<CanvasDrawing> CreateEntryBackgroundRounded(
        ITimelineSceneInfo info,
        Extent titleBounds)
    {
        var drawings = new List<CanvasDrawing>();

        // Slightly different padding from the squared version, plus corner radius 4.
        var entryBackground = titleBounds.Expand(new Thickness(6, 1, 8, 2));
        var entryBackgroundShape = new Rectangle(entryBackground)
        {
            CornerRadius = new(4)
        };
        var entryBackgroundStyle = new FilledStyle
        {
            Stroke = new Stroke { Brush = new SolidColorBrush(info.GetSecondaryColor()), Thickness = 1 },
            Fill = new SolidColorBrush(info.Color),
        };
        var entryIndicator = new TimelineSceneDrawing(entryBackgroundStyle, entryBackgroundShape, info)
        {
            ZIndex = 9
        };
        drawings.Add(entryIndicator);

        return drawings;
    }

    
    // Event handlers
    //-------------------------------------------------------------------------

    private void HandleContentLayoutChanged(object sender, EventArgs e) 
    {
        // Keeps the duration and shifts VisibleRange so that begin equals origin minus X divided
        // by points per second. Example: origin 10:00, 1/3 point per second and X -300 give -900
        // s, so the range becomes 10:15–11:15. Put into DateToX, content-space x then depends only
        // on the date and the origin. Existing ticks and entries therefore stay in place without a
        // rebuild, and this handler does not rebuild them.
        var range = this.VisibleRange;
        var bounds = this.Bounds;
        if (!range.IsValid || bounds.IsEmpty)
            return;

        var newBeginOffset = this.DateAtContentOrigin;
        this.VisiblePointsPerSecond = (float)(bounds.Width / range.Duration.TotalSeconds);
        var contentX = this.ContentContainer.Layout.X;
        var contentWidth = this.VisiblePointsPerSecond;
        var timeDuration = this.VisibleRange.Duration;
        var timeOffset = TimeSpan.FromSeconds(contentX / contentWidth);
        this.VisibleRange = new(
            begin: newBeginOffset - timeOffset,
            end: newBeginOffset + timeDuration - timeOffset);
    }

    private void HandleEntriesItemsChanged(object sender, CollectionChangeEventArgs<ITimelineSceneInfo> e) 
    {
        // Any change reported by Entries rebuilds the ticks and every entry drawing.
        this.UpdateChildren();
    }

    private static FilledStyle CreateDefaultStyle()
    {
        // Static because it is evaluated in the base constructor call, before this instance
        // exists.
        return new FilledStyle()
        {
            Fill = new SolidColorBrush("#1E243C"),
        };
    }
    
    
    // Properties
    //-------------------------------------------------------------------------
    
    public ObservableList<ITimelineSceneInfo> Entries { get; } = new();
    /// <summary>
    /// MinValue means the origin is not fixed yet, and DateToX returns 0 until it is.
    /// CreateTickDrawings sets it once to the range begin. Content x is then Bounds.X plus (date
    /// minus origin) times points per second.
    /// </summary>
    private DateTime DateAtContentOrigin { get; set; }
    private DrawingContainer ItemContainer { get; }
    private DrawingContainer TickContainer { get; }
    /// <summary>
    /// Zero until UpdateChildren or the layout handler first runs with a valid range and non-empty
    /// bounds.
    /// </summary>
    public float VisiblePointsPerSecond { get; private set; }
    public DateTimeRange VisibleRange { get; private set; }    
    public TimelineContentContainer ContentContainer { get; }

    
    // Constant Fields
    //-------------------------------------------------------------------------

    private static IReadOnlyArray<float> TickIntervalThresholds { get; } = new float[]
    {
        3.1536e+10f,
        1.5768e+10f,
        6.3072e+09f,
        3.1536e+09f,
        1.5768e+09f,
        7.884e+08f,
        3.1536e+08f,
        1.5768e+08f,
        6.3072e+07f,
        3.1536e+07f,
        1.5552e+07f,
        1.0368e+07f,
        7.776e+06f,
        5.184e+06f,
        2.592e+06f,
        1.728e+06f,
        864000f,
        432000f,
        172800f,
        86400f,
        43200f,
        21600f,
        10800f,
        7200f,
        3600f,
        1800f,
        900f,
        600f,
        300f,
        180f,
        120f,
        60f,
        30f,
        15f,
        5f,
        3f,
        1f,
        0.5f,
        0.25f,
        0.1f,
    }.AsReadOnlyArray();
}
