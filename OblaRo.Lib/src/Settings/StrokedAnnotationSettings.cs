/*
 * Holds an annotation's outline color, pattern and thickness, plus its opacity and blend mode, and
 * raises change notices when they are set. The constructor runs SetDefaults, which resets the
 * values and rebuilds the blend-mode and thickness option lists. The first CopyTo copies these
 * values to another settings object, and the second applies them to an annotation's style. Each
 * CopyTo runs the base copy first and then fills in only a destination of a matching type. The
 * outline's brush comes from CreateBrush.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings of annotations drawn with an outline: its color, pattern and thickness, with the
/// opacity and blend mode of the whole annotation.
/// </summary>
public class StrokedAnnotationSettings : AnnotationSettings
{
    private Color _strokeColor;
    private Brush? _strokePattern;
    private float _strokeThickness;
    private BlendMode _blendMode;
    private float _opacity;

    public StrokedAnnotationSettings()
    {
        SetDefaults();
    }

    public Options<BlendMode> BlendModeOptions { get; } = new();

    public Options<Brush> StrokePatternOptions { get; } = new();

    public Options<float> StrokeThicknessOptions { get; } = new();

    public Color StrokeColor
    {
        get => _strokeColor;
        set
        {
            // SetProperty reports whether the value changed; when it did not, the method returns
            // before the extra property notice and RaiseColorChanged are sent.
            if (!Notifier.SetProperty(ref _strokeColor, value, out _))
                return;

            OnPropertyChanged(nameof(StrokeColor));
            RaiseColorChanged();
        }
    }

    /// <summary>
    /// Gets or sets the pattern of the outline, drawn in the stroke color; null draws it solid.
    /// </summary>
    public Brush? StrokePattern
    {
        get => _strokePattern;
        set => Notifier.SetProperty(ref _strokePattern, value);
    }

    public float StrokeThickness
    {
        get => _strokeThickness;
        set => Notifier.SetProperty(ref _strokeThickness, value);
    }

    public BlendMode BlendMode
    {
        get => _blendMode;
        set => Notifier.SetProperty(ref _blendMode, value);
    }

    public float Opacity
    {
        get => _opacity;
        set => Notifier.SetProperty(ref _opacity, value);
    }

    /// <summary>
    /// The outline color is the color of the tool.
    /// </summary>
    public override Color? PredominantColor
    {
        get => StrokeColor;
        set
        {
            // A null value is ignored and leaves the stroke color as it was.
            if (value.HasValue)
                StrokeColor = value.Value;
        }
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        StrokeColor = Colors.Red;
        StrokePattern = null;
        StrokeThickness = 8;
        BlendMode = BlendMode.Normal;
        Opacity = 1;

        // Each option's setter and matcher capture this instance. For example, picking "Multiply"
        // sets BlendMode to Multiply, and an option counts as current when its value equals
        // BlendMode.
        BlendModeOptions.SetOptions(ReadOnlyArray.Create(
            new Option<BlendMode>("Normal", BlendMode.Normal, v => BlendMode = v, v => BlendMode == v),
            new Option<BlendMode>("Multiply", BlendMode.Multiply, v => BlendMode = v, v => BlendMode == v)));

        // Matching uses IsEquivalent, not exact equality, to compare each option with the current
        // thickness.
        StrokeThicknessOptions.SetOptions(ReadOnlyArray.Create(
            new Option<float>("Thin", 4f, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
            new Option<float>("Medium", 8f, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
            new Option<float>("Thick", 16f, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v))));
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // A destination of another settings type keeps only what the base copy set.
        if (destination is not StrokedAnnotationSettings d)
            return;

        d.StrokeColor = StrokeColor;
        // Without deepCopy, both objects share the same pattern instance.
        d.StrokePattern = deepCopy ? StrokePattern?.Clone() : StrokePattern;
        d.StrokeThickness = StrokeThickness;
        d.BlendMode = BlendMode;
        d.Opacity = Opacity;
    }

    /// <summary>
    /// Gives the annotation's style an outline of the stroke color and thickness.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination.Style is not StrokedStyle style)
            return;

        // A thickness of zero or less gives no outline at all. For example,
        // FilledAnnotationSettings sets 0 by default, so its annotations start without an outline.
        style.Stroke = StrokeThickness > 0
            ? new Stroke { Brush = CreateBrush(StrokePattern, StrokeColor), Thickness = StrokeThickness }
            : null;
        style.Opacity = Opacity;
        style.BlendMode = BlendMode;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // The runtime types must match, so a derived instance never equals a base one, even with
        // the same stroke values.
        return other is StrokedAnnotationSettings o
            && o.GetType() == GetType()
            && StrokeColor == o.StrokeColor
            && StrokeThickness.IsEquivalent(o.StrokeThickness, tolerance)
            && BlendMode == o.BlendMode
            && Opacity.IsEquivalent(o.Opacity, tolerance)
            && (StrokePattern?.IsEquivalent(o.StrokePattern, tolerance) ?? o.StrokePattern is null);
    }

    /// <summary>
    /// Creates the runtime type through its parameterless constructor, so the result starts from
    /// that type's defaults.
    /// </summary>
    public override AnnotationSettings CloneEmpty() => (AnnotationSettings)Activator.CreateInstance(GetType())!;

    /// <summary>
    /// A copy of the pattern drawn in the color, or a solid brush of the color without a pattern.
    /// </summary>
    protected static Brush CreateBrush(Brush? pattern, Color color)
    {
        if (pattern is null)
            return new SolidColorBrush(color);

        // The pattern is cloned, so the color set next does not change the stored pattern. A brush
        // that cannot take a predominant color keeps its own colors.
        var brush = pattern.Clone();
        if (brush.CanEditPredominantColor)
            brush.PredominantColor = color;
        return brush;
    }
}
