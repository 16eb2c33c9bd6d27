using OblaRo.Data;
using OblaRo.Extensions;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Drawing;

/// <summary>
/// Self-typed colour brush, so CloneEmpty builds the concrete type through its parameterless
/// constructor.
/// </summary>
public abstract class ColorBrush<TSelf> : ColorBrush where TSelf : ColorBrush<TSelf>, new()
{
    protected ColorBrush() { }

    protected ColorBrush(Color blendColor) : base(blendColor) { }

    public override Brush CloneEmpty() => new TSelf();
}

/// <summary>
/// A brush painted in one colour: BaseColor multiplied by BlendColor. The blend colour is the
/// predominant colour a user edits; once IsColorReadOnly is set, a colour already assigned can no
/// longer be changed.
/// </summary>
public abstract class ColorBrush : Brush
{
    private Color? _baseColor;
    private Color? _blendColor;
    private bool _isColorReadOnly;

    protected ColorBrush() { }

    protected ColorBrush(Color blendColor)
    {
        BlendColor = blendColor;
    }

    public override string ToString() => this.ToDiagnostic(Color);

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not ColorBrush b || b.GetType() != GetType())
            return false;

        return BaseColor == b.BaseColor && BlendColor == b.BlendColor && IsColorReadOnly == b.IsColorReadOnly;
    }

    /// <summary>
    /// Raised through <see cref="OnChanged"/> whenever the base or blend colour changes.
    /// </summary>
    protected virtual void OnColorChanged()
    {
        InvalidatePlatformInstance();
        OnChanged();
        OnPropertyChanged(nameof(Color));
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // The flag comes after the colours, so loading sets the colours while it is still clear.
        fields.ForType<ColorBrush>()
            .Add("BaseColor", r => r.BaseColor, (r, v) => r.BaseColor = v)
            .Add("BlendColor", r => r.BlendColor, (r, v) => r.BlendColor = v)
            .Add("IsColorReadOnly", r => r.IsColorReadOnly, (r, v) => r.IsColorReadOnly = v);
    }

    public override bool CanEditPredominantColor => !IsColorReadOnly;

    public override Color? PredominantColor
    {
        get => BlendColor;
        set
        {
            if (value.HasValue)
                BlendColor = value.Value;
        }
    }

    /// <summary>
    /// An unset base is White, the neutral value for multiplying, so Color is the blend colour.
    /// </summary>
    public Color BaseColor
    {
        get => _baseColor ?? Colors.White;
        set
        {
            if (IsColorReadOnly && _baseColor is not null)
                return;

            if (!Notifier.SetProperty(ref _baseColor, value, nameof(BaseColor)))
                return;

            OnColorChanged();
        }
    }

    /// <summary>
    /// An unset blend is Transparent, so a brush with no colour set paints nothing.
    /// </summary>
    public Color BlendColor
    {
        get => _blendColor ?? Colors.Transparent;
        set
        {
            if (IsColorReadOnly && _blendColor is not null)
                return;

            if (!Notifier.SetProperty(ref _blendColor, value, nameof(BlendColor)))
                return;

            OnColorChanged();
        }
    }

    public Color Color => BaseColor * BlendColor;

    public bool IsColorReadOnly
    {
        get => _isColorReadOnly;
        set => Notifier.SetProperty(ref _isColorReadOnly, value);
    }
}
