using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings of annotations with an outline and a fill; the fill color is the tool color.
/// </summary>
public class FilledAnnotationSettings : StrokedAnnotationSettings
{
    private Color _fillColor;
    private Brush? _fillPattern;

    public Options<Brush> FillPatternOptions { get; } = new();

    public Color FillColor
    {
        get => _fillColor;
        set
        {
            if (!Notifier.SetProperty(ref _fillColor, value, out _))
                return;

            OnPropertyChanged(nameof(FillColor));
            RaiseColorChanged();
        }
    }

    /// <summary>
    /// Gets or sets the pattern of the fill, drawn in the fill color; null fills solid.
    /// </summary>
    public Brush? FillPattern
    {
        get => _fillPattern;
        set => Notifier.SetProperty(ref _fillPattern, value);
    }

    public override Color? PredominantColor
    {
        get => FillColor;
        set
        {
            if (value.HasValue)
                FillColor = value.Value;
        }
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        StrokeThickness = 0;
        FillColor = Colors.Red;
        FillPattern = null;
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is not FilledAnnotationSettings d)
            return;

        d.FillColor = FillColor;
        d.FillPattern = deepCopy ? FillPattern?.Clone() : FillPattern;
    }

    /// <summary>
    /// Gives the annotation's style a fill of the fill color.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination.Style is FilledStyle style)
            style.Fill = CreateBrush(FillPattern, FillColor);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        return base.IsEquivalent(other, tolerance)
            && other is FilledAnnotationSettings o
            && FillColor == o.FillColor
            && (FillPattern?.IsEquivalent(o.FillPattern, tolerance) ?? o.FillPattern is null);
    }
}
