// Stand-in for GongSolutions.Wpf.DragDrop (not served by the package registry).
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>A drag from the item of an items control under the mouse.</summary>
    public class DragInfo : IDragInfo
    {
        public DragInfo(UIElement visualSource, MouseEventArgs e)
        {
            VisualSource = visualSource;
            DragStartPosition = e.GetPosition(visualSource);
            SourceIndex = -1;
            SourceItems = Enumerable.Empty<object>();

            if (visualSource is ItemsControl itemsControl)
            {
                SourceCollection = itemsControl.ItemsSource ?? itemsControl.Items;
                var container = ItemsControlExtensions.GetItemContainer(itemsControl, e.OriginalSource as DependencyObject);
                if (container is not null)
                {
                    var item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
                    SourceIndex = itemsControl.Items.IndexOf(item);
                    var selected = (itemsControl as MultiSelector)?.SelectedItems ?? (itemsControl as ListBox)?.SelectedItems;
                    SourceItems = selected is not null && selected.Contains(item) ? selected.Cast<object>().ToList() : new[] { item };
                }
            }
        }

        public object Data { get; set; }

        public DragDropEffects Effects { get; set; }

        public IEnumerable SourceItems { get; }

        public IEnumerable SourceCollection { get; }

        public int SourceIndex { get; }

        /// <summary>Gets the element the drag started on.</summary>
        public UIElement VisualSource { get; }

        /// <summary>Gets where the mouse was pressed, relative to the visual source.</summary>
        public Point DragStartPosition { get; }
    }

    /// <summary>A drag over, or a drop on, an element: the item under the mouse and where it lands.</summary>
    public class DropInfo : IDropInfo
    {
        public DropInfo(UIElement visualTarget, DragEventArgs e, IDragInfo dragInfo)
        {
            VisualTarget = visualTarget;
            DragInfo = dragInfo;
            Data = dragInfo?.Data ?? e.Data;
            DropPosition = e.GetPosition(visualTarget);
            InsertIndex = -1;

            if (visualTarget is ItemsControl itemsControl)
            {
                TargetCollection = itemsControl.ItemsSource ?? itemsControl.Items;
                InsertIndex = itemsControl.Items.Count;
                var container = ItemsControlExtensions.GetItemContainer(itemsControl, e.OriginalSource as DependencyObject);
                if (container is not null)
                {
                    VisualTargetItem = container;
                    TargetItem = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
                    var index = itemsControl.Items.IndexOf(TargetItem);
                    var y = e.GetPosition(container).Y;
                    var height = container.RenderSize.Height;

                    // The upper half inserts before the item, the lower half after it; the middle
                    // half is the item's centre too.
                    InsertPosition = y < height / 2 ? RelativeInsertPosition.BeforeTargetItem : RelativeInsertPosition.AfterTargetItem;
                    if (y > height / 4 && y < height * 3 / 4)
                        InsertPosition |= RelativeInsertPosition.TargetItemCenter;
                    InsertIndex = InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ? index + 1 : index;
                }
            }
        }

        public object Data { get; }

        public IDragInfo DragInfo { get; }

        public Point DropPosition { get; }

        public UIElement VisualTarget { get; }

        /// <summary>Gets the container of the target item.</summary>
        public UIElement VisualTargetItem { get; }

        public object TargetItem { get; }

        public IEnumerable TargetCollection { get; }

        public int InsertIndex { get; }

        public RelativeInsertPosition InsertPosition { get; }

        public DragDropEffects Effects { get; set; }

        public System.Type DropTargetAdorner { get; set; }

        public string EffectText { get; set; }
    }
}
