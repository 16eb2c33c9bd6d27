namespace OblaRo;

/// <summary>
/// Unspecified is 0, so it is the default.
/// </summary>
public enum DockPosition
{
    Unspecified,
    DockedLeft,
    DockedCenterLeft,
    DockedCenterRight,
    DockedRight,
    DockedTop,
    DockedBottom,
    FloatingOnly,
    DockableFloating,
    /// <summary>
    /// The centre group, which holds the DockedCenterLeft and DockedCenterRight panes.
    /// </summary>
    DockedCenter
}
