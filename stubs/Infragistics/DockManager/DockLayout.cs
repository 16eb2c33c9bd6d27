// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager
{
    /// <summary>
    /// The pane tree of a dock manager: which container holds each pane, which panes are empty,
    /// and the grids that lay out the panes of a split.
    /// </summary>
    internal static class DockLayout
    {
        private static readonly ConditionalWeakTable<DependencyObject, DependencyObject> Owners = new ConditionalWeakTable<DependencyObject, DependencyObject>();

        /// <summary>Records that <paramref name="owner"/> holds <paramref name="pane"/>.</summary>
        public static void SetOwner(DependencyObject pane, DependencyObject owner)
        {
            Owners.Remove(pane);
            if (owner is not null)
                Owners.Add(pane, owner);
        }

        public static DependencyObject GetOwner(DependencyObject pane) =>
            Owners.TryGetValue(pane, out var owner) ? owner : null;

        /// <summary>Lays out again the dock manager that holds <paramref name="pane"/>, if one does.</summary>
        public static void Invalidate(DependencyObject pane)
        {
            var element = pane;
            while (element is not null && !(element is XamDockManager))
                element = GetOwner(element);
            (element as XamDockManager)?.UpdateLayoutTree();
        }

        /// <summary>A pane is empty when it shows nothing: a hidden content pane, a tab group or split of empty panes.</summary>
        public static bool IsEmpty(object pane)
        {
            switch (pane)
            {
                case ContentPane contentPane: return contentPane.Visibility == Visibility.Collapsed;
                case TabGroupPane tabGroup: return tabGroup.Items.Cast<object>().All(IsEmpty);
                case SplitPane splitPane: return splitPane.Panes.All(IsEmpty);
                case DocumentContentHost host: return host.Panes.All(IsEmpty);
                default: return pane is null;
            }
        }

        /// <summary>
        /// Places the panes that are not empty side by side (vertical splitters) or one above the
        /// other (horizontal splitters), with a splitter between each two. The grid is left alone
        /// when it already shows those panes.
        /// </summary>
        public static void Arrange(Grid grid, IEnumerable<FrameworkElement> panes, Orientation splitterOrientation)
        {
            var visible = panes.Where(p => !IsEmpty(p)).ToList();
            var current = grid.Children.OfType<FrameworkElement>().Where(c => !(c is GridSplitter)).ToList();
            var sideBySide = splitterOrientation == Orientation.Vertical;
            if (visible.SequenceEqual(current) && (grid.ColumnDefinitions.Count > 1) == (sideBySide && visible.Count > 1))
                return;

            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var i = 0; i < visible.Count; i++)
            {
                var pane = visible[i];
                if (i > 0)
                {
                    var splitter = new GridSplitter
                    {
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                    };
                    AddCell(grid, sideBySide, new GridLength(4), 0, 0);
                    if (sideBySide) { splitter.Width = 4; Grid.SetColumn(splitter, 2 * i - 1); }
                    else { splitter.Height = 4; Grid.SetRow(splitter, 2 * i - 1); }
                    grid.Children.Add(splitter);
                }

                AddCell(grid, sideBySide, new GridLength(1, GridUnitType.Star), pane.MinWidth, pane.MinHeight);
                Grid.SetColumn(pane, sideBySide ? 2 * i : 0);
                Grid.SetRow(pane, sideBySide ? 0 : 2 * i);
                (LogicalTreeHelper.GetParent(pane) as Panel)?.Children.Remove(pane);
                grid.Children.Add(pane);
            }
        }

        private static void AddCell(Grid grid, bool sideBySide, GridLength length, double minWidth, double minHeight)
        {
            if (sideBySide)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length, MinWidth = minWidth });
            else
                grid.RowDefinitions.Add(new RowDefinition { Height = length, MinHeight = minHeight });
        }
    }
}
