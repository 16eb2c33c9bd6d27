/*
 * Marks one timeline entry as a selectable shape that carries its scene info and two outline
 * indicators, one for hover and one for selection. An indicator counts as shown while it is a
 * child, and IsHovered and IsSelected read exactly that. SetSelected and SetHovered go through the
 * nearest TimelineDrawing ancestor, which updates every scene so only the matching one shows its
 * indicator. Without such an ancestor they do nothing.
 */
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class TimelineSceneDrawing : CanvasDrawing
{
    public TimelineSceneDrawing(FilledStyle style, Shape shape, ITimelineSceneInfo info)
        : base(style, shape)
    {
        this.CanUserSelect = true;
        // Both indicators share this one rectangle, 5 larger than the shape's bounds with radius
        // 6.
        var indicatorShape = new Rectangle(shape.Bounds.Expand(5))
        {
            CornerRadius = new(6),
        };
        this.HoverIndicator = new(HoveredStyle, indicatorShape);
        this.SelectIndicator = new(SelectedStyle, indicatorShape);
        this.Info = info;
    }

    public void SetSelected()
    {
        var timelineDrawing = this.FindAncestors<TimelineDrawing>().FirstOrDefault();
        timelineDrawing?.SetSceneSelected(this.Info.SceneId);
    }
    
    public void SetHovered()
    {
        var timelineDrawing = this.FindAncestors<TimelineDrawing>().FirstOrDefault();
        timelineDrawing?.SetSceneHovered(this.Info.SceneId);
    }

    public void SetHoverIndicatorVisible(bool visible = true)
    {
        if (!visible)
        {
            this.Children.Remove(this.HoverIndicator);
            return;
        }
        // A selected scene gets no hover outline, and a hover indicator already shown is not added
        // again.
        if (this.IsHovered || this.IsSelected)
            return;

        this.Children.Add(this.HoverIndicator);
    }
    
    public void SetSelectIndicatorVisible(bool visible = true)
    {
        if (!visible)
        {
            this.Children.Remove(this.SelectIndicator);
            return;
        }
        if (this.IsSelected)
            return;

        // SetItems leaves the select indicator as the only child, so any hover indicator shown is
        // dropped too.
        this.Children.SetItems(this.SelectIndicator);
    }

    private CanvasDrawing HoverIndicator { get; }
    private CanvasDrawing SelectIndicator { get; }
    private static StrokedStyle HoveredStyle { get; } = new()
    {
        Stroke = new Stroke
        {
            Brush = new SolidColorBrush("#66FFFFFF"),
            Thickness = 2f,
        }
    };
    private static StrokedStyle SelectedStyle { get; } = new()
    {
        Stroke = new Stroke
        {
            Brush = new SolidColorBrush("#FFFFFFFF"),
            Thickness = 2f,
        }
    };
    
    public bool IsHovered => this.HoverIndicator.HasParent;
    public bool IsSelected => this.SelectIndicator.HasParent;
    public ITimelineSceneInfo Info { get; }
}
