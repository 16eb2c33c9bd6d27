/*
 * Serialises every layout variant through one LayoutDto under the element name Layout. The
 * constructor checks the runtime type against each layout kind and fills only the properties that
 * kind uses. CopyTo repeats those type checks on the destination, so properties stored for one
 * kind are ignored when the destination is another. Viewports are rebuilt through ViewportDto and
 * copied into the destination's existing viewport objects.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Dto;

[XmlType(nameof(OblaRo.Drawing.Layout))]
public class LayoutDto : CreateableDto<Layout>
{
    /// <summary>
    /// This name goes to both base constructors, so the element name is the same whichever layout
    /// subtype is written.
    /// </summary>
    private const string ElementName = nameof(OblaRo.Drawing.Layout);

    public LayoutDto() : base(ElementName) { }

    public LayoutDto(Layout layout) : base(layout, ElementName)
    {
        // These are separate ifs, not else-ifs. A layout that matches several kinds, for example
        // through inheritance, fills every matching group.
        if (layout is PositionedLayout positionedLayout)
        {
            X = Create(positionedLayout.X);
            Y = Create(positionedLayout.Y);
        }

        if (layout is StackLayout stackLayout)
        {
            // The normalised range is stored as its ToString text and read back with
            // Range.TryParse in CopyTo.
            NormalizedRange = stackLayout.NormalizedRange.ToString();
        }

        if (layout is FitLayout fitLayout)
        {
            FitRange = new ViewportDto(fitLayout.FitRange);
            HorizontalAlign = Create(fitLayout.HorizontalAlign);
            VerticalAlign = Create(fitLayout.VerticalAlign);
            Fit = Create(fitLayout.Fit);
        }

        if (layout is RangeLayout rangeLayout)
        {
            Range = new ViewportDto(rangeLayout.Range);
        }

        if (layout is SplitLayout splitLayout)
        {
            Index = Create(splitLayout.Index);
            Count = Create(splitLayout.Count);
        }
    }

    public override void CopyTo(Layout destination, bool deepCopy = false)
    {
        // Text that is null or fails to parse leaves the stack layout's current range.
        if (destination is StackLayout stackLayout && OblaRo.Range.TryParse(NormalizedRange, out var normalizedRange))
        {
            stackLayout.NormalizedRange = normalizedRange;
        }

        if (destination is PositionedLayout positionedLayout)
        {
            if (Y.TryGetValue(out var y))
            {
                positionedLayout.Y = y;
            }
            if (X.TryGetValue(out var x))
            {
                positionedLayout.X = x;
            }
        }
        // The range is copied into rangeLayout.Range rather than replacing it, so the layout keeps
        // its own viewport instance. The fit range below is handled the same way.
        if (destination is RangeLayout rangeLayout && Range.TryCreate(out Viewport viewport))
        {
            viewport.CopyTo(rangeLayout.Range);
        }
        if (destination is FitLayout fitLayout)
        {
            if (FitRange.TryCreate(out Viewport fitViewport))
            {
                fitViewport.CopyTo(fitLayout.FitRange);
            }
            if (HorizontalAlign.TryGetValue(out var horizontalAlign))
            {
                fitLayout.HorizontalAlign = horizontalAlign;
            }
            if (VerticalAlign.TryGetValue(out var verticalAlign))
            {
                fitLayout.VerticalAlign = verticalAlign;
            }
            if (Fit.TryGetValue(out var fit))
            {
                fitLayout.Fit = fit;
            }
        }

        // Index and Count are set independently. A DTO with only Count changes Count and leaves
        // Index as it was.
        if (destination is SplitLayout splitLayout)
        {
            if (Index.TryGetValue(out var index))
            {
                splitLayout.Index = index;
            }
            if (Count.TryGetValue(out var count))
            {
                splitLayout.Count = count;
            }
        }
    }

    /// <summary>
    /// Every property can stay empty. Only those that match the saved layout's kind are filled by
    /// the constructor.
    /// </summary>
    public ValueDto<HorizontalAlign> HorizontalAlign { get; set; }
    public ValueDto<VerticalAlign> VerticalAlign { get; set; }
    public ValueDto<Fit> Fit { get; set; }
    public ViewportDto? FitRange { get; set; }
    public ViewportDto? Range { get; set; }
    public string? NormalizedRange { get; set; }
    public ValueDto<float> X { get; set; }
    public ValueDto<float> Y { get; set; }
    public ValueDto<int> Index { get; set; }
    public ValueDto<int> Count { get; set; }
}
