/*
 * Sizes a ToolBar to fill the width of its enclosing ToolBarTray that the tray's other toolbars
 * leave free. On attach, and again on Loaded if no tray was found yet, it finds the tray,
 * subscribes to its LayoutUpdated and recomputes the width after each layout pass; detaching
 * removes both handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using OblaRo.Extensions;

namespace OblaRo.Windows.Controls.Behaviors
{
    public class ToolBarStretchBehavior : Behavior<ToolBar>
    {
        public static readonly DependencyProperty IsStretchedProperty =
            DependencyProperty.RegisterAttached("IsStretched", typeof(bool), typeof(ToolBarStretchBehavior),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Reads and writes the value stored on the behavior itself, which is the value
        /// OnSizeChanged consults; the static accessors below act on a ToolBar instead.
        /// </summary>
        public bool IsStretched
        {
            get => (bool)GetValue(IsStretchedProperty);
            set => SetValue(IsStretchedProperty, value);
        }

        public static bool GetIsStretched(ToolBar obj) => (bool)obj.GetValue(IsStretchedProperty);

        public static void SetIsStretched(ToolBar obj, bool value) => obj.SetValue(IsStretchedProperty, value);

        private ToolBarTray _tray;

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
                AssociatedObject.Loaded += AssociatedObject_Loaded;

            AttachToTray();
        }

        /// <summary>
        /// Retries the lookup when the toolbar had no tray ancestor at attach time; the null check
        /// prevents a second LayoutUpdated subscription.
        /// </summary>
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            if (_tray == null)
                AttachToTray();
        }

        private void AttachToTray()
        {
            var tray = AssociatedObject?.FindVisualAncestor<ToolBarTray>(t => true, true);

            if (tray != null)
            {
                tray.LayoutUpdated += Tray_LayoutUpdated;
                _tray = tray;

                // Sizes once immediately instead of waiting for the next layout pass.
                OnSizeChanged();
            }
        }

        private void Tray_LayoutUpdated(object sender, EventArgs e) => OnSizeChanged();

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject != null)
                AssociatedObject.Loaded -= AssociatedObject_Loaded;

            var tray = _tray;
            _tray = null;

            if (tray != null)
            {
                tray.LayoutUpdated -= Tray_LayoutUpdated;
            }
        }

        private void OnSizeChanged()
        {
            var toolbar = AssociatedObject;
            var toolbarTray = _tray;

            if (toolbar == null || toolbarTray == null)
                return;

            if (!IsStretched)
            {
                // NaN returns the toolbar to automatic width.
                toolbar.Width = double.NaN;
                return;
            }

            var width = toolbarTray.ActualWidth;

            foreach(var tb in toolbarTray.ToolBars)
            {
                if (tb != AssociatedObject)
                    width -= tb.ActualWidth;
            }

            // With a 500-wide tray and other toolbars of 120 and 80, this yields 500 - 200 - 30 =
            // 270; Math.Max clamps to 0 when the others already fill the tray.
            width -= 30;

            toolbar.Width = Math.Max(0, width);
        }
    }
}
