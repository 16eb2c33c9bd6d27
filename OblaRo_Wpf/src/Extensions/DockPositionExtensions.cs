namespace OblaRo.Extensions;

public static class DockPositionExtensions
{
    /// <summary>
    /// The centre-left and centre-right positions are panes nested in the centre group.
    /// </summary>
    public static bool IsNested(this DockPosition position)
    {
        return position is DockPosition.DockedCenterLeft or DockPosition.DockedCenterRight;
    }
}
