// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
namespace Infragistics.Windows.DockManager
{
    /// <summary>Where a split pane of the dock manager starts out.</summary>
    public enum InitialPaneLocation
    {
        DockedLeft,
        DockedTop,
        DockedRight,
        DockedBottom,
        FloatingOnly,
        DockableFloating,
    }

    /// <summary>Where a pane is now.</summary>
    public enum PaneLocation
    {
        /// <summary>Not docked at a side: in the document area, or not in a dock manager.</summary>
        Unknown,
        DockedLeft,
        DockedTop,
        DockedRight,
        DockedBottom,
        Unpinned,
        Floating,
        FloatingOnly,
    }

    /// <summary>What closing a content pane does.</summary>
    public enum PaneCloseAction
    {
        /// <summary>The pane is hidden and stays in the layout.</summary>
        HidePane,
        /// <summary>The pane is removed from the layout.</summary>
        RemovePane,
    }
}
