// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager
{
    /// <summary>A pane that hosts one piece of content (a view), shown as a tab of a <see cref="TabGroupPane"/>.</summary>
    public class ContentPane : HeaderedContentControl
    {
        static ContentPane()
        {
            CommandManager.RegisterClassCommandBinding(typeof(ContentPane),
                new CommandBinding(ContentPaneCommands.Close, (sender, e) => ((ContentPane)sender).Close()));
        }

        /// <summary>Gets or sets the ID a saved layout knows the pane by.</summary>
        public string SerializationId { get; set; }

        /// <summary>Gets or sets what closing the pane does.</summary>
        public PaneCloseAction CloseAction { get; set; } = PaneCloseAction.HidePane;

        /// <summary>Occurs once the pane is closed.</summary>
        public event EventHandler<PaneClosedEventArgs> Closed;

        /// <summary>Runs one of the <see cref="ContentPaneCommands"/> on the pane.</summary>
        /// <returns>True when the pane knows the command.</returns>
        public bool ExecuteCommand(RoutedCommand command)
        {
            if (command != ContentPaneCommands.Close)
                return false;
            Close();
            return true;
        }

        private void Close()
        {
            var owner = DockLayout.GetOwner(this);
            if (CloseAction == PaneCloseAction.RemovePane)
            {
                switch (owner)
                {
                    case TabGroupPane tabGroup: tabGroup.Items.Remove(this); break;
                    case SplitPane splitPane: splitPane.Panes.Remove(this); break;
                }
            }
            else
            {
                Visibility = Visibility.Collapsed;
                DockLayout.Invalidate(this);
            }
            Closed?.Invoke(this, new PaneClosedEventArgs());
        }
    }

    /// <summary>The commands of content panes.</summary>
    public static class ContentPaneCommands
    {
        /// <summary>Closes the pane, as its <see cref="ContentPane.CloseAction"/> says.</summary>
        public static readonly RoutedCommand Close = new RoutedCommand(nameof(Close), typeof(ContentPaneCommands));
    }

    /// <summary>Content panes shown as tabs, one at a time.</summary>
    public class TabGroupPane : TabControl
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.OldItems is not null)
            {
                foreach (DependencyObject pane in e.OldItems)
                    DockLayout.SetOwner(pane, null);
            }
            foreach (var item in Items)
            {
                if (item is DependencyObject pane)
                    DockLayout.SetOwner(pane, this);
            }
            DockLayout.Invalidate(this);
        }

        /// <summary>Gives each content pane's tab the pane's header and a button that closes the pane.</summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (!(element is TabItem tab) || !(item is ContentPane pane))
                return;

            var title = new ContentPresenter();
            title.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ContentPane.Header)) { Source = pane });
            var close = new Button
            {
                Content = "\u2715",
                Command = ContentPaneCommands.Close,
                CommandTarget = pane,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
            };
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(title);
            header.Children.Add(close);
            tab.Header = header;
            tab.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = pane });
        }
    }

    /// <summary>Panes split side by side or one above the other, with splitters between them.</summary>
    [ContentProperty(nameof(Panes))]
    public class SplitPane : FrameworkElement
    {
        public static readonly DependencyProperty SplitterOrientationProperty = DependencyProperty.Register(
            nameof(SplitterOrientation), typeof(Orientation), typeof(SplitPane),
            new FrameworkPropertyMetadata(Orientation.Vertical, (d, e) => ((SplitPane)d).ArrangePanes()));

        private readonly Grid _grid = new Grid();

        public SplitPane()
        {
            AddVisualChild(_grid);
            AddLogicalChild(_grid);
            Panes = new ObservableCollection<FrameworkElement>();
            Panes.CollectionChanged += HandlePanesChanged;
        }

        /// <summary>Gets the panes: split panes, tab groups or content panes.</summary>
        public ObservableCollection<FrameworkElement> Panes { get; }

        /// <summary>
        /// Gets or sets the direction of the splitters: vertical splitters put the panes side by
        /// side, horizontal ones one above the other.
        /// </summary>
        public Orientation SplitterOrientation
        {
            get => (Orientation)GetValue(SplitterOrientationProperty);
            set => SetValue(SplitterOrientationProperty, value);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _grid;

        protected override IEnumerator LogicalChildren => new[] { _grid }.GetEnumerator();

        protected override Size MeasureOverride(Size availableSize)
        {
            _grid.Measure(availableSize);
            return _grid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _grid.Arrange(new Rect(finalSize));
            return finalSize;
        }

        internal void ArrangePanes()
        {
            foreach (var pane in Panes)
                (pane as SplitPane)?.ArrangePanes();
            DockLayout.Arrange(_grid, Panes, SplitterOrientation);
        }

        private void HandlePanesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (FrameworkElement pane in e.OldItems)
                {
                    DockLayout.SetOwner(pane, null);
                    _grid.Children.Remove(pane);
                }
            }
            foreach (var pane in Panes)
                DockLayout.SetOwner(pane, this);
            DockLayout.Invalidate(this);
        }
    }

    /// <summary>The document area of a dock manager: the space its docked panes leave.</summary>
    [ContentProperty(nameof(Panes))]
    public class DocumentContentHost : FrameworkElement
    {
        private readonly Grid _grid = new Grid();

        public DocumentContentHost()
        {
            AddVisualChild(_grid);
            AddLogicalChild(_grid);
            Panes = new ObservableCollection<SplitPane>();
            Panes.CollectionChanged += HandlePanesChanged;
        }

        public ObservableCollection<SplitPane> Panes { get; }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _grid;

        protected override IEnumerator LogicalChildren => new[] { _grid }.GetEnumerator();

        protected override Size MeasureOverride(Size availableSize)
        {
            _grid.Measure(availableSize);
            return _grid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _grid.Arrange(new Rect(finalSize));
            return finalSize;
        }

        internal void ArrangePanes()
        {
            foreach (var pane in Panes)
                pane.ArrangePanes();
            DockLayout.Arrange(_grid, Panes, Orientation.Vertical);
        }

        private void HandlePanesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (SplitPane pane in e.OldItems)
                {
                    DockLayout.SetOwner(pane, null);
                    _grid.Children.Remove(pane);
                }
            }
            foreach (var pane in Panes)
                DockLayout.SetOwner(pane, this);
            DockLayout.Invalidate(this);
        }
    }
}
