using OblaRo.Extensions;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Drawing;

/// <summary>
/// Self-typed colour element, so CloneEmpty builds the concrete type.
/// </summary>
public abstract class ColorBrushElement<TSelf> : ColorBrushElement where TSelf : ColorBrushElement<TSelf>, new()
{
    public override BrushElement CloneEmpty() => new TSelf();
}

/// <summary>
/// A coloured part of a brush (a gradient stop, a pattern stripe). Like its brush, its colour is
/// BaseColor multiplied by BlendColor, and IsColorReadOnly keeps a colour already assigned, so
/// the brush's colour changes pass it by.
/// </summary>
public abstract class ColorBrushElement : BrushElement
{
    private Color? _baseColor;
    private Color? _blendColor;
    private bool _isColorReadOnly;

    public override void CopyTo(BrushElement destination, bool deepCopy = false)
    {
        if (destination is not ColorBrushElement target)
            return;

        target._baseColor = _baseColor;
        target._blendColor = _blendColor;
        target.IsColorReadOnly = IsColorReadOnly;
    }

    /// <summary>
    /// The blend colour is left to the derived elements, since an element that is not read-only
    /// takes it from its brush.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        return other is ColorBrushElement e && e.GetType() == GetType() && e.BaseColor == BaseColor && e.IsColorReadOnly == IsColorReadOnly;
    }

    public Color BaseColor
    {
        get => _baseColor ?? Colors.White;
        set
        {
            if (IsColorReadOnly && _baseColor is not null)
                return;

            Notifier.SetProperty(ref _baseColor, value, nameof(BaseColor));
        }
    }

    public Color BlendColor
    {
        get => _blendColor ?? Colors.Transparent;
        set
        {
            if (IsColorReadOnly && _blendColor is not null)
                return;

            Notifier.SetProperty(ref _blendColor, value, nameof(BlendColor));
        }
    }

    public Color Color => BaseColor * BlendColor;

    public bool IsColorReadOnly
    {
        get => _isColorReadOnly;
        set => Notifier.SetProperty(ref _isColorReadOnly, value);
    }
}
