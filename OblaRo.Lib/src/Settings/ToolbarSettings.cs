/*
 * Holds a toolbar's side, floating and visibility flags, and UI scale for a self-typed settings
 * class. It gives defaults, copies the values into another instance and compares all four.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public class ToolbarSettings<T> : Settings<T>, IToolbarSettings where T : ToolbarSettings<T>, new()
{
  private Side _position;
  private bool _isFloating;
  private bool _isVisible;
  private float _uiScale;

  public override void SetDefaults()
  {
    Position = Side.Top;
    IsFloating = false;
    IsVisible = true;
    UIScale = Constants.UIScaleDefault;
  }

  /// <summary>
  /// All four values are value types, so deepCopy changes nothing here.
  /// </summary>
  public override void CopyTo(T destination, bool deepCopy = false)
  {
    destination.Position = Position;
    destination.IsFloating = IsFloating;
    destination.IsVisible = IsVisible;
    destination.UIScale = UIScale;
  }

  public override bool IsEquivalent(object other, Tolerance tolerance)
  {
    if (other is not ToolbarSettings<T> otherSettings)
      return false;

    // UIScale is compared with exact float equality.
    if (otherSettings.Position != Position || otherSettings.UIScale != UIScale)
      return false;

    if (otherSettings.IsFloating != IsFloating || otherSettings.IsVisible != IsVisible)
      return false;

    return true;
  }

  public Side Position
  {
    get => _position;
    set => Notifier.SetProperty(ref _position, value);
  }

  public bool IsFloating
  {
    get => _isFloating;
    set => Notifier.SetProperty(ref _isFloating, value);
  }

  public bool IsVisible
  {
    get => _isVisible;
    set => Notifier.SetProperty(ref _isVisible, value);
  }

  public float UIScale
  {
    get => _uiScale;
    // Constrain with 0.25 and 10 keeps the stored scale inside that range whatever value is given.
    set => Notifier.SetProperty(ref _uiScale, value.Constrain(0.25f, 10.0f));
  }
}
