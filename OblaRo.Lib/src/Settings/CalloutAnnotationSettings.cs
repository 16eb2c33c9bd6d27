/*
 * Describes how callouts look and hands that look on: SetDefaults fills the properties and
 * rebuilds the option lists, one CopyTo copies the values into other callout settings, and the
 * other applies stroke, corners and popup effect to a CalloutAnnotation. IsEquivalent compares the
 * values. Every setter goes through Notifier.SetProperty, and PopupStrokeColor also serves as the
 * predominant color, so changing it raises the base class's color event. Each option's setter and
 * matcher capture this instance, so choosing an option writes to this object.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings of callouts: the popup that shows the called-out area enlarged, the connector drawn to
/// its source, the effects of popup and source, and the mask laid over the rest of the media.
/// </summary>
public class CalloutAnnotationSettings : AnnotationSettings
{
    private CanvasDrawing? _connector;
    private bool _isMaskVisible;
    private float _maskBlurRadius;
    private Color _maskColor;
    private float _maskOpacity;
    private float _popupCornerRadius;
    private Effect? _popupEffect;
    private Thickness _popupMargin;
    private Color _popupStrokeColor;
    private float _popupStrokeThickness;
    private Effect? _sourceEffect;
    private bool _syncAnnotations;

    /// <summary>
    /// Calls SetDefaults, so every new instance starts with default values and filled option lists
    /// rather than zeros and empty lists; this includes the one CloneEmpty returns.
    /// </summary>
    public CalloutAnnotationSettings()
    {
        SetDefaults();
    }

    /// <summary>
    /// Gets the saved callout styles; choosing one copies it into these settings.
    /// </summary>
    public Options<CalloutAnnotationSettings> StyleOptions { get; } = new();

    public Options<CanvasDrawing> ConnectorOptions { get; } = new();

    public Options<float> MaskBlurRadiusOptions { get; } = new();

    public Options<float> PopupCornerRadiusOptions { get; } = new();

    public Options<Effect> PopupEffectOptions { get; } = new();

    public Options<float> PopupStrokeThicknessOptions { get; } = new();

    public Options<Effect> SourceEffectOptions { get; } = new();

    /// <summary>
    /// Gets or sets the drawing that connects the popup with its source; null draws none.
    /// </summary>
    public CanvasDrawing? Connector { get => _connector; set => Notifier.SetProperty(ref _connector, value); }
    public bool IsMaskVisible { get => _isMaskVisible; set => Notifier.SetProperty(ref _isMaskVisible, value); }
    public float MaskBlurRadius { get => _maskBlurRadius; set => Notifier.SetProperty(ref _maskBlurRadius, value); }
    public Color MaskColor { get => _maskColor; set => Notifier.SetProperty(ref _maskColor, value); }
    public float MaskOpacity { get => _maskOpacity; set => Notifier.SetProperty(ref _maskOpacity, value); }
    public float PopupCornerRadius { get => _popupCornerRadius; set => Notifier.SetProperty(ref _popupCornerRadius, value); }
    public Effect? PopupEffect { get => _popupEffect; set => Notifier.SetProperty(ref _popupEffect, value); }
    public Thickness PopupMargin { get => _popupMargin; set => Notifier.SetProperty(ref _popupMargin, value); }
    public float PopupStrokeThickness { get => _popupStrokeThickness; set => Notifier.SetProperty(ref _popupStrokeThickness, value); }
    public Effect? SourceEffect { get => _sourceEffect; set => Notifier.SetProperty(ref _sourceEffect, value); }

    /// <summary>
    /// Gets or sets a value indicating whether annotations drawn in the popup are drawn on its
    /// source too.
    /// </summary>
    public bool SyncAnnotations { get => _syncAnnotations; set => Notifier.SetProperty(ref _syncAnnotations, value); }

    public Color PopupStrokeColor
    {
        get => _popupStrokeColor;
        set
        {
            // Returns early when SetProperty reports no change, so assigning an equal color raises
            // neither the property notification nor the color event. Otherwise both follow, in
            // that order.
            if (!Notifier.SetProperty(ref _popupStrokeColor, value, out _))
                return;

            OnPropertyChanged(nameof(PopupStrokeColor));
            RaiseColorChanged();
        }
    }

    /// <summary>
    /// The predominant color is the popup outline's color. Assigning null is ignored and leaves the
    /// outline color as it was.
    /// </summary>
    public override Color? PredominantColor
    {
        get => PopupStrokeColor;
        set
        {
            if (value.HasValue)
                PopupStrokeColor = value.Value;
        }
    }

    public override void SetDefaults()
    {
        // The base defaults are set first, then this class's own: for example a white outline 4
        // units thick, a 24-unit popup margin, and a black mask at half opacity without blur.
        base.SetDefaults();

        Connector = null;
        IsMaskVisible = true;
        MaskBlurRadius = 0;
        MaskColor = Colors.Black;
        MaskOpacity = 0.5f;
        PopupCornerRadius = 0;
        PopupEffect = null;
        PopupMargin = new Thickness(24);
        PopupStrokeColor = Colors.White;
        PopupStrokeThickness = 4;
        SourceEffect = null;
        SyncAnnotations = true;

        // Each option pairs a label and a value with a setter that writes the property and a
        // matcher that tests the current value for equivalence. With the default thickness of 4,
        // Thin is the option that matches.
        PopupStrokeThicknessOptions.SetOptions(ReadOnlyArray.Create(
            new Option<float>("None", 0f, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new Option<float>("Thin", 4f, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new Option<float>("Thick", 12f, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v))));

        PopupCornerRadiusOptions.SetOptions(ReadOnlyArray.Create(
            new Option<float>("Square", 0f, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new Option<float>("Rounded", 24f, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v))));

        // The default blur radius of 0 makes No Blur the matching option until a blur is chosen.
        MaskBlurRadiusOptions.SetOptions(ReadOnlyArray.Create(
            new Option<float>("No Blur", 0f, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v)),
            new Option<float>("Blur", 12f, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v))));
    }

    /// <summary>
    /// Copies the style of the callout; the saved styles themselves are copied only with deepCopy.
    /// </summary>
    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // A destination of another settings type receives only what the base class copies.
        if (destination is not CalloutAnnotationSettings d)
            return;

        // With deepCopy the connector and both effects are cloned with Clone(true). Without it the
        // destination holds the same instances, so editing one of them changes both settings
        // objects.
        d.Connector = deepCopy ? Connector?.Clone(true) : Connector;
        d.IsMaskVisible = IsMaskVisible;
        d.MaskBlurRadius = MaskBlurRadius;
        d.MaskColor = MaskColor;
        d.MaskOpacity = MaskOpacity;
        d.PopupCornerRadius = PopupCornerRadius;
        d.PopupEffect = deepCopy ? PopupEffect?.Clone(true) : PopupEffect;
        d.PopupMargin = PopupMargin;
        d.PopupStrokeColor = PopupStrokeColor;
        d.PopupStrokeThickness = PopupStrokeThickness;
        d.SourceEffect = deepCopy ? SourceEffect?.Clone(true) : SourceEffect;
        d.SyncAnnotations = SyncAnnotations;
    }

    /// <summary>
    /// Gives a callout its outline, corners and popup effect.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is not CalloutAnnotation callout)
            return;

        // A thickness of 0 removes the stroke altogether, as the None option does. A thickness of
        // 12 gives a solid 12-unit stroke in PopupStrokeColor.
        callout.StrokeThickness = PopupStrokeThickness;
        callout.CornerRadius = new Size(PopupCornerRadius);
        callout.Style.Stroke = PopupStrokeThickness > 0
            ? new Stroke { Brush = new SolidColorBrush(PopupStrokeColor), Thickness = PopupStrokeThickness }
            : null;

        // The popup effect is added as a clone only when no effect already on the callout is
        // equivalent to it, so applying the same settings twice doesn't add it twice. Effects
        // already present stay in place.
        if (PopupEffect is not null && !callout.Effects.ReadOnly.Any(e => e.IsEquivalent(PopupEffect)))
            callout.Effects.Add(PopupEffect.Clone(true));
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Compares this class's values only. Two nulls count as equal and null against non-null as
        // different; colors and flags must match exactly; the float and margin values must agree
        // within the tolerance.
        return other is CalloutAnnotationSettings o
            && (Connector?.IsEquivalent(o.Connector, tolerance) ?? o.Connector is null)
            && IsMaskVisible == o.IsMaskVisible
            && MaskBlurRadius.IsEquivalent(o.MaskBlurRadius, tolerance)
            && MaskColor == o.MaskColor
            && MaskOpacity.IsEquivalent(o.MaskOpacity, tolerance)
            && PopupCornerRadius.IsEquivalent(o.PopupCornerRadius, tolerance)
            && (PopupEffect?.IsEquivalent(o.PopupEffect, tolerance) ?? o.PopupEffect is null)
            && PopupMargin.IsEquivalent(o.PopupMargin, tolerance)
            && PopupStrokeColor == o.PopupStrokeColor
            && PopupStrokeThickness.IsEquivalent(o.PopupStrokeThickness, tolerance)
            && (SourceEffect?.IsEquivalent(o.SourceEffect, tolerance) ?? o.SourceEffect is null)
            && SyncAnnotations == o.SyncAnnotations;
    }

    /// <summary>
    /// Returns a new instance holding default values, not a copy of this one's values.
    /// </summary>
    public override AnnotationSettings CloneEmpty() => new CalloutAnnotationSettings();
}
