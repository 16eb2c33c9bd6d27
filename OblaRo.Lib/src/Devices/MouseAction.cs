using OblaRo.Spatial;

namespace OblaRo.Devices
{
    /// <summary>
    /// Represents a value type with mouse action state.
    /// </summary>
    public class MouseAction
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MouseAction"/> class.
        /// </summary>
        /// <param name="position">The mouse position.</param>
        /// <param name="action">Another instance used to set all properties from action.</param>
        public MouseAction(Point position, MouseAction action) : this(
            position,
            action.IsLeftButtonDown,
            action.IsMiddleButtonDown,
            action.IsRightButtonDown,
            action.ChangedButton,
            action.ClickCount,
            action.ScrollDelta)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MouseAction"/> class.
        /// </summary>
        /// <param name="position">The mouse position.</param>
        /// <param name="isLeftButtonDown">A value indicating whether the left mouse button is pressed.</param>
        /// <param name="isMiddleButtonDown">A value indicating whether the middle mouse button is pressed.</param>
        /// <param name="isRightButtonDown">A value indicating whether the right mouse button is pressed.</param>
        /// <param name="changedButton">The mouse button that changed position or pressed state.</param>
        /// <param name="clickCount">The number of times the mouse button was pressed and released.</param>
        /// <param name="scrollDelta">The mouse wheel delta.</param>
        public MouseAction(Point position, bool isLeftButtonDown = false, bool isMiddleButtonDown = false, bool isRightButtonDown = false, MouseButton changedButton = MouseButton.None, int clickCount = 0, Vector scrollDelta = default)
        {
            // Immutable after construction. The click, drag and move properties are all derived
            // from these fields. A click needs the changed button still down with an exact
            // ClickCount of 1 or 2. A drag or move needs ChangedButton of None.
            Position = position;
            ChangedButton = changedButton;
            ClickCount = clickCount;
            ScrollDelta = scrollDelta;
            IsLeftButtonDown = isLeftButtonDown;
            IsMiddleButtonDown = isMiddleButtonDown;
            IsRightButtonDown = isRightButtonDown;
        }

        #endregion
        #region Static Properties

        /// <summary>
        /// Gets a default instance.
        /// </summary>
        public static MouseAction None { get; } = new MouseAction(
            Point.Origin,
            false,
            false,
            false,
            MouseButton.None,
            0,
            default);

        #endregion
        #region Properties

        /// <summary>
        /// Represents the position of the mouse.
        /// </summary>
        public Point Position { get; }

        /// <summary>
        /// Gets a value indicating whether the mouse left button is pressed.
        /// </summary>
        public bool IsLeftButtonDown { get; }

        /// <summary>
        /// Gets a value indicating whether the mouse middle button is pressed.
        /// </summary>
        public bool IsMiddleButtonDown { get; }

        /// <summary>
        /// Gets a value indicating whether the mouse right button is pressed.
        /// </summary>
        public bool IsRightButtonDown { get; }

        /// <summary>
        /// Gets a value indicating that at least one mouse button is pressed.
        /// </summary>
        public bool IsAnyButtonDown => IsLeftButtonDown || IsMiddleButtonDown || IsRightButtonDown;

        /// <summary>
        /// Gets a value indicating that this action is a left mouse click.
        /// </summary>
        public bool IsLeftClick => IsLeftButtonDown && ChangedButton == MouseButton.Left && ClickCount == 1;

        /// <summary>
        /// Gets a value indicating that this action is a middle mouse click.
        /// </summary>
        public bool IsMiddleClick => IsMiddleButtonDown && ChangedButton == MouseButton.Middle && ClickCount == 1;

        /// <summary>
        /// Gets a value indicating that this action is a right mouse click.
        /// </summary>
        public bool IsRightClick => IsRightButtonDown && ChangedButton == MouseButton.Right && ClickCount == 1;

        /// <summary>
        /// Gets a value indicating that this action is a left mouse double click.
        /// </summary>
        public bool IsLeftDoubleClick => IsLeftButtonDown && ChangedButton == MouseButton.Left && ClickCount == 2;

        /// <summary>
        /// Gets a value indicating that this action is a middle mouse double click.
        /// </summary>
        public bool IsMiddleDoubleClick => IsMiddleButtonDown && ChangedButton == MouseButton.Middle && ClickCount == 2;

        /// <summary>
        /// Gets a value indicating that this action is a right mouse double click.
        /// </summary>
        public bool IsRightDoubleClick => IsRightButtonDown && ChangedButton == MouseButton.Right && ClickCount == 2;

        /// <summary>
        /// Gets a value indicating that this action is a left mouse drag.
        /// </summary>
        public bool IsLeftDrag => IsDrag && IsLeftButtonDown && !IsMiddleButtonDown && !IsRightButtonDown;

        /// <summary>
        /// Gets a value indicating that this action is a middle mouse drag.
        /// </summary>
        public bool IsMiddleDrag => IsDrag && !IsLeftButtonDown && IsMiddleButtonDown && !IsRightButtonDown;

        /// <summary>
        /// Gets a value indicating that this action is a right mouse drag.
        /// </summary>
        public bool IsRightDrag => IsDrag && !IsLeftButtonDown && !IsMiddleButtonDown && IsRightButtonDown;

        /// <summary>
        /// Gets a value indicating that this action is a mouse drag.
        /// </summary>
        public bool IsDrag => IsAnyButtonDown && ChangedButton == MouseButton.None;

        /// <summary>
        /// Gets a value indicating that this action is a mouse move.
        /// </summary>
        public bool IsMove => !IsAnyButtonDown && ChangedButton == MouseButton.None;

        /// <summary>
        /// Gets a value indicating that this action is a mouse scroll.
        /// </summary>
        public bool IsScroll => !ScrollDelta.IsEquivalentToZeroVector();

        /// <summary>
        /// Gets the number of times the mouse button was pressed and released.
        /// </summary>
        public int ClickCount { get; }

        /// <summary>
        /// Gets the mouse button that changed state.
        /// </summary>
        public MouseButton ChangedButton { get; }

        /// <summary>
        /// Gets the mouse wheel scroll delta.
        /// </summary>
        public Vector ScrollDelta { get; }

        #endregion
    }
}
