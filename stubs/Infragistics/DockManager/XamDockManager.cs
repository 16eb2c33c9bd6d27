// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager
{
    /// <summary>
    /// Docks its split panes at the sides, in the order of <see cref="Panes"/> (the first one
    /// outermost), each at its initial location and with a splitter that resizes it; its content
    /// (usually a <see cref="DocumentContentHost"/>) fills the space left.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class XamDockManager : Control
    {
        public static readonly DependencyProperty InitialLocationProperty = DependencyProperty.RegisterAttached(
            "InitialLocation", typeof(InitialPaneLocation), typeof(XamDockManager),
            new FrameworkPropertyMetadata(InitialPaneLocation.DockedLeft, (d, e) => DockLayout.Invalidate(d)));

        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
            nameof(Content), typeof(object), typeof(XamDockManager),
            new FrameworkPropertyMetadata(null, (d, e) => ((XamDockManager)d).HandleContentChanged(e.OldValue, e.NewValue)));

        private readonly DockPanel _dockPanel = new DockPanel { LastChildFill = true };
        private readonly ContentPresenter _contentPresenter = new ContentPresenter();

        public XamDockManager()
        {
            AddVisualChild(_dockPanel);
            AddLogicalChild(_dockPanel);
            Panes = new ObservableCollection<SplitPane>();
            Panes.CollectionChanged += HandlePanesChanged;
        }

        /// <summary>Occurs for each content pane that loading a layout makes, to fill in its content.</summary>
        public event EventHandler<InitializePaneContentEventArgs> InitializePaneContent;

        /// <summary>Gets the docked split panes.</summary>
        public ObservableCollection<SplitPane> Panes { get; }

        /// <summary>Gets or sets what fills the space the docked panes leave.</summary>
        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public static InitialPaneLocation GetInitialLocation(DependencyObject d) => (InitialPaneLocation)d.GetValue(InitialLocationProperty);

        public static void SetInitialLocation(DependencyObject d, InitialPaneLocation value) => d.SetValue(InitialLocationProperty, value);

        /// <summary>
        /// Gets where a pane is: the location of the docked split pane it is in (or is), else
        /// <see cref="PaneLocation.Unknown"/>.
        /// </summary>
        public static PaneLocation GetPaneLocation(DependencyObject d)
        {
            for (var element = d; element is not null; element = DockLayout.GetOwner(element))
            {
                if (element is SplitPane && element.ReadLocalValue(InitialLocationProperty) != DependencyProperty.UnsetValue)
                {
                    switch (GetInitialLocation(element))
                    {
                        case InitialPaneLocation.DockedLeft: return PaneLocation.DockedLeft;
                        case InitialPaneLocation.DockedTop: return PaneLocation.DockedTop;
                        case InitialPaneLocation.DockedRight: return PaneLocation.DockedRight;
                        case InitialPaneLocation.DockedBottom: return PaneLocation.DockedBottom;
                        case InitialPaneLocation.FloatingOnly: return PaneLocation.FloatingOnly;
                        case InitialPaneLocation.DockableFloating: return PaneLocation.Floating;
                    }
                }
            }
            return PaneLocation.Unknown;
        }

        /// <summary>Gets the layout of the panes as XML, to restore with <see cref="LoadLayout"/>.</summary>
        public string SaveLayout() => LayoutXml.Save(this);

        /// <summary>
        /// Replaces the panes by those of a layout saved by <see cref="SaveLayout"/>. Content panes
        /// still in the layout are kept; each other one is made anew and raised with
        /// <see cref="InitializePaneContent"/>.
        /// </summary>
        /// <exception cref="System.Xml.XmlException">The layout is not XML.</exception>
        public void LoadLayout(string layout)
        {
            foreach (var pane in LayoutXml.Load(this, layout))
                InitializePaneContent?.Invoke(this, new InitializePaneContentEventArgs(pane));
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _dockPanel;

        protected override IEnumerator LogicalChildren => new[] { _dockPanel }.GetEnumerator();

        protected override Size MeasureOverride(Size constraint)
        {
            _dockPanel.Measure(constraint);
            return _dockPanel.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _dockPanel.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>Lays out the panes again after a pane was added, removed, emptied or filled.</summary>
        internal void UpdateLayoutTree()
        {
            foreach (var pane in Panes)
                pane.ArrangePanes();
            (Content as DocumentContentHost)?.ArrangePanes();

            // The panes are placed again only when the docked ones changed, so views are not
            // unloaded and loaded again for nothing.
            var docked = Panes.Where(p => !DockLayout.IsEmpty(p)).ToList();
            var content = Content as UIElement;
            if (content is null)
            {
                _contentPresenter.Content = Content;
                content = _contentPresenter;
            }
            var current = _dockPanel.Children.OfType<UIElement>().Where(c => !(c is PaneResizer)).ToList();
            if (current.SequenceEqual(docked.Cast<UIElement>().Concat(new[] { content })) && docked.All(p => DockPanel.GetDock(p) == SideOf(p)))
                return;

            _dockPanel.Children.Clear();
            foreach (var pane in docked)
            {
                var side = SideOf(pane);
                (LogicalTreeHelper.GetParent(pane) as Panel)?.Children.Remove(pane);
                DockPanel.SetDock(pane, side);
                _dockPanel.Children.Add(pane);
                var splitter = new PaneResizer(pane, side);
                DockPanel.SetDock(splitter, side);
                _dockPanel.Children.Add(splitter);
            }

            (LogicalTreeHelper.GetParent(content) as Panel)?.Children.Remove(content);
            _dockPanel.Children.Add(content);
        }

        private static Dock SideOf(SplitPane pane)
        {
            switch (GetInitialLocation(pane))
            {
                case InitialPaneLocation.DockedTop: return Dock.Top;
                case InitialPaneLocation.DockedRight: return Dock.Right;
                case InitialPaneLocation.DockedBottom: return Dock.Bottom;
                default: return Dock.Left;
            }
        }

        private void HandleContentChanged(object oldContent, object newContent)
        {
            if (oldContent is DependencyObject oldPane)
                DockLayout.SetOwner(oldPane, null);
            if (newContent is DependencyObject newPane)
                DockLayout.SetOwner(newPane, this);
            UpdateLayoutTree();
        }

        private void HandlePanesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (SplitPane pane in e.OldItems)
                {
                    DockLayout.SetOwner(pane, null);
                    _dockPanel.Children.Remove(pane);
                }
            }
            foreach (var pane in Panes)
                DockLayout.SetOwner(pane, this);
            UpdateLayoutTree();
        }

        /// <summary>The splitter between a docked pane and the rest: dragging it resizes the pane.</summary>
        private sealed class PaneResizer : Thumb
        {
            private readonly SplitPane _pane;
            private readonly Dock _side;

            public PaneResizer(SplitPane pane, Dock side)
            {
                _pane = pane;
                _side = side;
                var horizontal = side == Dock.Left || side == Dock.Right;
                Width = horizontal ? 4 : double.NaN;
                Height = horizontal ? double.NaN : 4;
                Cursor = horizontal ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS;
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };
                Background = Brushes.Transparent;
                DragDelta += HandleDragDelta;
            }

            private void HandleDragDelta(object sender, DragDeltaEventArgs e)
            {
                switch (_side)
                {
                    case Dock.Left: _pane.Width = Math.Max(_pane.MinWidth, _pane.ActualWidth + e.HorizontalChange); break;
                    case Dock.Right: _pane.Width = Math.Max(_pane.MinWidth, _pane.ActualWidth - e.HorizontalChange); break;
                    case Dock.Top: _pane.Height = Math.Max(_pane.MinHeight, _pane.ActualHeight + e.VerticalChange); break;
                    case Dock.Bottom: _pane.Height = Math.Max(_pane.MinHeight, _pane.ActualHeight - e.VerticalChange); break;
                }
            }
        }
    }
}
