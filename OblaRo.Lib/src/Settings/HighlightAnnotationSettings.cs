using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;


namespace OblaRo.Settings;

/// <summary>
/// Settings of highlights: a see-through fill with optionally rounded corners, the palette the
/// color is picked from, and the colors picked lately.
/// </summary>
public class HighlightAnnotationSettings : FilledAnnotationSettings
{
    private bool _useRoundedCorners;
    private bool _useFollowAlong;
    private Size _roundedCornerRadius;
    private VisualizationType _visualizationType;

    public ObservableList<Color> Colors { get; } = new();

    public ObservableList<Color> RecentColors { get; } = new();

    public bool UseRoundedCorners
    {
        get => _useRoundedCorners;
        set => Notifier.SetProperty(ref _useRoundedCorners, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the highlight tool follows along text as it is
    /// dragged.
    /// </summary>
    public bool UseFollowAlong
    {
        get => _useFollowAlong;
        set => Notifier.SetProperty(ref _useFollowAlong, value);
    }

    public Size RoundedCornerRadius
    {
        get => _roundedCornerRadius;
        set => Notifier.SetProperty(ref _roundedCornerRadius, value);
    }

    /// <summary>
    /// Gets or sets what the highlight tool places: a plain highlight, a waveform or a graph.
    /// </summary>
    public VisualizationType VisualizationType
    {
        get => _visualizationType;
        set => Notifier.SetProperty(ref _visualizationType, value);
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        FillColor = OblaRo.Graphics.Colors.Yellow;
        Opacity = 0.5f;
        BlendMode = BlendMode.Multiply;
        UseRoundedCorners = true;
        UseFollowAlong = false;
        RoundedCornerRadius = new Size(8);
        VisualizationType = VisualizationType.Standard;
        Colors.SetItems(ReadOnlyArray.Create(OblaRo.Graphics.Colors.Yellow, OblaRo.Graphics.Colors.Green, OblaRo.Graphics.Colors.Blue, OblaRo.Graphics.Colors.Red));
        RecentColors.Clear();
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is not HighlightAnnotationSettings d)
            return;

        d.UseRoundedCorners = UseRoundedCorners;
        d.UseFollowAlong = UseFollowAlong;
        d.RoundedCornerRadius = RoundedCornerRadius;
        d.VisualizationType = VisualizationType;
        d.Colors.SetItems(Colors.ReadOnly);
        d.RecentColors.SetItems(RecentColors.ReadOnly);
    }

    /// <summary>
    /// Rounds the corners of a rectangular highlight.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination.Shape is Rectangle rectangle)
            rectangle.CornerRadius = UseRoundedCorners ? RoundedCornerRadius : Size.Empty;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        return base.IsEquivalent(other, tolerance)
            && other is HighlightAnnotationSettings o
            && UseRoundedCorners == o.UseRoundedCorners
            && UseFollowAlong == o.UseFollowAlong
            && RoundedCornerRadius.IsEquivalent(o.RoundedCornerRadius, tolerance)
            && VisualizationType == o.VisualizationType
            && Colors.ReadOnly.SequenceEqual(o.Colors.ReadOnly);
    }
}
