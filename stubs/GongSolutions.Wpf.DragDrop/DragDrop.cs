// Stand-in for GongSolutions.Wpf.DragDrop (not served by the package registry).
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Attached properties that make an element a drag source (its items can be dragged, through
    /// a <see cref="IDragSource"/>) or a drop target (through a <see cref="IDropTarget"/>).
    /// </summary>
    public static class DragDrop
    {
        /// <summary>
        /// Turns a left-button press and move on a drag source into a WPF drag-and-drop and passes
        /// each of its steps to the source's IDragSource, and routes a drop target's drag events to
        /// its IDropTarget, showing the adorner type that handler picks. A press records a pending
        /// drag in shared static state. A move past the system drag distance asks the handler to
        /// start the drag. While DoDragDrop runs, the active drag is kept so that a drop can report
        /// back to the source's handler. One static adorner is shown at a time; it is removed when
        /// the drag leaves, drops or ends.
        /// </summary>
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        private static DragInfo _pendingDrag;
        private static DragInfo _activeDrag;
        private static DropTargetAdorner _adorner;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, HandleIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, HandleIsDropTargetChanged));

        public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
            "DragHandler", typeof(IDragSource), typeof(DragDrop));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);

        public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);

        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void HandleIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= HandleDragSourceMouseDown;
            element.PreviewMouseMove -= HandleDragSourceMouseMove;
            element.PreviewMouseLeftButtonUp -= HandleDragSourceMouseUp;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += HandleDragSourceMouseDown;
                element.PreviewMouseMove += HandleDragSourceMouseMove;
                element.PreviewMouseLeftButtonUp += HandleDragSourceMouseUp;
            }
        }

        private static void HandleIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewDragEnter -= HandleDropTargetDragEnter;
            element.PreviewDragOver -= HandleDropTargetDragOver;
            element.PreviewDragLeave -= HandleDropTargetDragLeave;
            element.PreviewDrop -= HandleDropTargetDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += HandleDropTargetDragEnter;
                element.PreviewDragOver += HandleDropTargetDragOver;
                element.PreviewDragLeave += HandleDropTargetDragLeave;
                element.PreviewDrop += HandleDropTargetDrop;
            }
        }

        private static void HandleDragSourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            _pendingDrag = e.ClickCount == 1 ? new DragInfo((UIElement)sender, e) : null;
        }

        private static void HandleDragSourceMouseUp(object sender, MouseButtonEventArgs e)
        {
            _pendingDrag = null;
        }

        private static void HandleDragSourceMouseMove(object sender, MouseEventArgs e)
        {
            var dragInfo = _pendingDrag;
            var source = (UIElement)sender;
            if (dragInfo is null || e.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(dragInfo.VisualSource, source))
                return;

            var offset = e.GetPosition(source) - dragInfo.DragStartPosition;
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _pendingDrag = null;
            var handler = GetDragHandler(source);
            // Without a drag handler, no drag starts in this stub, whereas the library falls back
            // to its default drag handler.
            if (handler is null || !handler.CanStartDrag(dragInfo))
                return;

            handler.StartDrag(dragInfo);
            if (dragInfo.Effects == DragDropEffects.None || dragInfo.Data is null)
                return;

            _activeDrag = dragInfo;
            try
            {
                var data = dragInfo.Data as IDataObject ?? new DataObject(DataFormat, dragInfo.Data);
                var result = System.Windows.DragDrop.DoDragDrop(source, data, dragInfo.Effects);
                if (result == DragDropEffects.None)
                    handler.DragCancelled();
                handler.DragDropOperationFinished(result, dragInfo);
            }
            catch (Exception ex) when (handler.TryCatchOccurredException(ex))
            {
            }
            finally
            {
                _activeDrag = null;
                RemoveAdorner();
            }
        }

        private static void HandleDropTargetDragEnter(object sender, DragEventArgs e)
        {
            var dropInfo = CreateDropInfo(sender, e, out var handler);
            handler?.DragEnter(dropInfo);
            HandleDropTargetDragOver(sender, e);
        }

        private static void HandleDropTargetDragOver(object sender, DragEventArgs e)
        {
            var dropInfo = CreateDropInfo(sender, e, out var handler);
            // Without a drop handler, the target ignores drag-over here and also drop below,
            // whereas the library falls back to its default drop handler.
            if (handler is null)
                return;

            handler.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
            ShowAdorner(dropInfo);
        }

        private static void HandleDropTargetDragLeave(object sender, DragEventArgs e)
        {
            var dropInfo = CreateDropInfo(sender, e, out var handler);
            handler?.DragLeave(dropInfo);
            RemoveAdorner();
        }

        private static void HandleDropTargetDrop(object sender, DragEventArgs e)
        {
            var dropInfo = CreateDropInfo(sender, e, out var handler);
            RemoveAdorner();
            if (handler is null)
                return;

            handler.Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
            if (_activeDrag is not null)
                GetDragHandler(_activeDrag.VisualSource)?.Dropped(dropInfo);
        }

        private static DropInfo CreateDropInfo(object sender, DragEventArgs e, out IDropTarget handler)
        {
            var target = (UIElement)sender;
            handler = GetDropHandler(target);
            return new DropInfo(target, e, _activeDrag);
        }

        /// <summary>Replaces the adorner by one of the type the drop target's handler chose, showing this drop.</summary>
        private static void ShowAdorner(DropInfo dropInfo)
        {
            RemoveAdorner();
            var layer = dropInfo.DropTargetAdorner is null ? null : AdornerLayer.GetAdornerLayer(dropInfo.VisualTarget);
            if (layer is null)
                return;
            _adorner = (DropTargetAdorner)Activator.CreateInstance(dropInfo.DropTargetAdorner, dropInfo.VisualTarget, dropInfo);
            layer.Add(_adorner);
        }

        private static void RemoveAdorner()
        {
            if (_adorner is null)
                return;
            AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }
    }
}
