// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System;

namespace Infragistics.Windows.DockManager.Events
{
    /// <summary>A content pane made by loading a layout, whose content the application fills in.</summary>
    public class InitializePaneContentEventArgs : EventArgs
    {
        public InitializePaneContentEventArgs(ContentPane newPane)
        {
            NewPane = newPane;
        }

        public ContentPane NewPane { get; }
    }

    /// <summary>A content pane that was closed.</summary>
    public class PaneClosedEventArgs : EventArgs
    {
    }
}
