/*
 * Base class for brushes holding a base colour and a blend colour, whose channel product is the
 * effective Color. Unset colours read as White and Transparent, so a brush with neither set yields
 * all-zero Transparent. The setters are private and are written only by the constructors, by
 * WithPredominantColor and by the serialized field setters.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics;

public abstract class ColorBrush<TSelf> : Brush<TSelf>, IColorBrush where TSelf : ColorBrush<TSelf>, new() {
  private Color? _baseColor;
  private Color? _blendColor;
  private bool _isColorReadOnly;

  protected ColorBrush() { }
  protected ColorBrush(Color color) {
    this.BlendColor = color;
  }
  protected ColorBrush(Color blendColor, Color baseColor) : this(blendColor) {
    this.BaseColor = baseColor;
  }

  /// <summary>
  /// Sets the blend colour on the copy made by CloneWith. A read-only copy that already holds a
  /// blend colour keeps it, which is why CanSetPredominantColor reports false when read-only.
  /// </summary>
  public IColorBrush WithPredominantColor(Color color) => this.CloneWith(b => {
    b.BlendColor = color;
  }, deepCopy: true);

  protected override void FillSerializableFields(IDataFields fields) {
    base.FillSerializableFields(fields);

    fields.ForType<TSelf>()
      .Add("BaseColor", r => r.BaseColor, (r, v) => r.BaseColor = v)
      .Add("BlendColor", r => r.BlendColor, (r, v) => r.BlendColor = v)
      .Add("IsColorReadOnly", r => r.IsColorReadOnly, (r, v) => r.IsColorReadOnly = v);
  }

  public override bool CanSetPredominantColor => !this.IsColorReadOnly;
  public override Color? PredominantColor => this.BlendColor;
  public Color BaseColor {
    get => _baseColor ?? Colors.White;
    private set {
      // Once read-only, a colour that already holds a value ignores writes, but an unset one can
      // still be filled once.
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
