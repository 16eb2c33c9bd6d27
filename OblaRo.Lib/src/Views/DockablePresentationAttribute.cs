/*
 * Placement hints for a view shown in a docked pane: the dock position, whether to insert it
 * first, and pane sizes. Desired sizes default to NaN, and the minimums to 60 high and 180 wide.
 */
using MvvmCross.Presenters.Attributes;

namespace OblaRo.Views
{
    public class DockablePresentationAttribute : MvxBasePresentationAttribute
    {
        public DockPosition Position { get; set; } = DockPosition.DockedCenterLeft;
        public bool InsertAtBeginning { get; set; }
        public float DesiredPaneHeight { get; set; } = float.NaN;
        public float DesiredPaneWidth { get; set; } = float.NaN;
        public float MinPaneHeight { get; set; } = 60;
        public float MinPaneWidth { get; set; } = 180;
    }
}
