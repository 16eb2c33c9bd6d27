// Stand-in for GongSolutions.Wpf.DragDrop (not served by the package registry).
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Shows, over the drop target, where a drop would land.</summary>
    public abstract class DropTargetAdorner : Adorner
    {
        protected DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement)
        {
            DropInfo = dropInfo;
            IsHitTestVisible = false;
        }

        public DropInfo DropInfo { get; }

        protected static Pen Pen { get; } = CreatePen();

        /// <summary>Gets the bounds of the target item's container within the adorned element.</summary>
        protected Rect? TargetItemBounds
        {
            get
            {
                var container = DropInfo.VisualTargetItem;
                if (container is null || !AdornedElement.IsAncestorOf(container))
                    return null;
                return container.TransformToAncestor(AdornedElement).TransformBounds(new Rect(container.RenderSize));
            }
        }

        private static Pen CreatePen()
        {
            var pen = new Pen(SystemColors.HighlightBrush, 2);
            pen.Freeze();
            return pen;
        }
    }

    /// <summary>Outlines the target item: a drop onto it.</summary>
    public class DropTargetHighlightAdorner : DropTargetAdorner
    {
        public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (TargetItemBounds is Rect bounds)
                drawingContext.DrawRectangle(null, Pen, bounds);
        }
    }

    /// <summary>Draws a line above or below the target item: an insertion before or after it.</summary>
    public class DropTargetInsertionAdorner : DropTargetAdorner
    {
        public DropTargetInsertionAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!(TargetItemBounds is Rect bounds))
                return;
            var y = DropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ? bounds.Bottom : bounds.Top;
            // The line starts at the adorner's left margin, so indented items get indented lines.
            drawingContext.DrawLine(Pen, new Point(bounds.Left + Margin.Left, y), new Point(bounds.Right, y));
        }
    }
}
