/*
 * Keeps the chosen stamp for stamp annotations, with red as the default fill and a fixed list of
 * two stamp options. It copies the stamp onto other settings, or puts its SVG data and fill onto a
 * stamp annotation. Each option's setter and selection check go through the Stamp property.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;
using OblaRo.Extensions;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

public class StampAnnotationSettings : FilledAnnotationSettings
{
  private Stamp _stamp;

  public Options<Stamp> StampOptions { get; } = new Options<Stamp>();

  public StampAnnotationSettings()
  {
    FillColor = Colors.Red;
    InitializeOptions();
  }

  public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    if (destination is StampAnnotationSettings dest)
    {
      // The stamp is cloned with the same deepCopy flag, and a null stamp stays null.
      dest.Stamp = Stamp?.Clone(deepCopy);
    }
  }

  /// <summary>
  /// A stamp annotation takes the stamp's SVG data as its shape, in the bounds it has, and the
  /// stamp's fill when the stamp has one.
  /// </summary>
  public override void CopyTo(Annotation destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    // Annotations of another type, and stamps without data, keep what the base copy gave them.
    if (destination is not StampAnnotation || Stamp?.Data is not { } data)
      return;

    // The new SVG keeps the current shape's bounds, so the annotation stays where it was.
    destination.Shape = new Svg(destination.Shape.Bounds, data);
    if (Stamp.Fill != null && destination.Style is FilledStyle style)
      style.Fill = Stamp.Fill;
  }

  #region Private
  private void InitializeOptions()
  {
    StampOptions.SetItems(ReadOnlyArray.Create(
      new Option<Stamp>("Check Mark", Stamps.Check, v => Stamp = v, v => Stamp == v),
      new Option<Stamp>("X", Stamps.X, v => Stamp = v, v => Stamp == v)
    ));
  }
  #endregion

  public Stamp Stamp
  {
    get => _stamp;
    set => Notifier.SetProperty(ref _stamp, value);
  }
}
