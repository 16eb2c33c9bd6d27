/*
 * Element counterpart of the colour brush. It has the same base and blend colours with White and
 * Transparent fallbacks, the effective Color as their channel product, and the same read-only
 * rule. The colours are written only through the serialized fields, since there are no
 * constructors or colour-changing methods.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics;

public abstract class ColorBrushElement<TSelf> : BrushElement<TSelf>, IColorBrushElement where TSelf : ColorBrushElement<TSelf>, new() {
  private Color? _baseColor;
  private Color? _blendColor;
  private bool _isColorReadOnly;

  protected override void FillSerializableFields(IDataFields fields) {
    base.FillSerializableFields(fields);

    fields.ForType<TSelf>()
      .Add("BaseColor", r => r.BaseColor, (r, v) => r.BaseColor = v)
      .Add("BlendColor", r => r.BlendColor, (r, v) => r.BlendColor = v)
      .Add("IsColorReadOnly", r => r.IsColorReadOnly, (r, v) => r.IsColorReadOnly = v);
  }

  public Color BaseColor {
    get => _baseColor ?? Colors.White;
    private set {
      // Read-only mode blocks overwriting a colour that is already set but still allows the first
      // assignment.
      if (this.IsColorReadOnly && _baseColor is not null) {
        return;
      }

      _baseColor = value;
    }
  }
  public Color BlendColor {
    get => _blendColor ?? Colors.Transparent;
    private set {
      if (this.IsColorReadOnly && _blendColor is not null) {
        return;
      }

      _blendColor = value;
    }
  }
  public Color Color => this.BaseColor * this.BlendColor;
  public bool IsColorReadOnly {
    get => _isColorReadOnly;
    private set {
      _isColorReadOnly = value;
    }
  }
}
