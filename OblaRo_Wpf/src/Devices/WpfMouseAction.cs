using System.Windows;
using Vector = OblaRo.Spatial.Vector;
using System.Windows.Input;

using OblaRo.Spatial;

namespace OblaRo.Devices;

/// <summary>
/// A mouse action read from a WPF mouse event, at a position relative to an input element.
/// </summary>
public class WpfMouseAction : MouseAction
{
    public WpfMouseAction(Spatial.Point position, MouseAction action) : base(position, action)
    {
    }

    public WpfMouseAction(Spatial.Point position, bool isLeftButtonDown, bool isMiddleButtonDown, bool isRightButtonDown,
        MouseButton changedButton, int clickCount, Vector scrollDelta)
        : base(position, isLeftButtonDown, isMiddleButtonDown, isRightButtonDown, changedButton, clickCount, scrollDelta)
    {
    }

    /// <summary>
    /// No buttons down, at the origin.
    /// </summary>
    public static new WpfMouseAction None { get; } = new WpfMouseAction(Spatial.Point.Origin, MouseAction.None);

    /// <summary>
    /// The position is the event's position relative to <paramref name="element"/> (the event's
    /// source when null), then passed through <paramref name="positionTransform"/> when given.
    /// </summary>
    public static WpfMouseAction Create(MouseEventArgs e, IInputElement? element, ITransform? positionTransform = null)
    {
        var at = e.GetPosition(element);
        var position = new Spatial.Point((float)at.X, (float)at.Y);
        if (positionTransform is not null)
            position = positionTransform.Transform(position);

        var changedButton = MouseButton.None;
        var clickCount = 0;
        if (e is MouseButtonEventArgs buttonEvent)
        {
            changedButton = ToMouseButton(buttonEvent.ChangedButton);
            clickCount = buttonEvent.ClickCount;
        }

        var scrollDelta = e is MouseWheelEventArgs wheelEvent ? new Vector(0f, wheelEvent.Delta) : default;

        return new WpfMouseAction(position,
            e.LeftButton == MouseButtonState.Pressed,
            e.MiddleButton == MouseButtonState.Pressed,
            e.RightButton == MouseButtonState.Pressed,
            changedButton, clickCount, scrollDelta);
    }

    private static MouseButton ToMouseButton(System.Windows.Input.MouseButton button)
    {
        return button switch
        {
            System.Windows.Input.MouseButton.Left => MouseButton.Left,
            System.Windows.Input.MouseButton.Middle => MouseButton.Middle,
            System.Windows.Input.MouseButton.Right => MouseButton.Right,
            _ => MouseButton.None,
        };
    }
}
