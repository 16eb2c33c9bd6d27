/*
 * Dockable properties panel on the left. After each text change, and a short delay, it rebuilds
 * the ScrollViewer around the property grid, moving the wheel handler from the old viewer to the
 * new one. Row buttons open each value's own popup editor. The wheel handler swallows preview
 * wheel input and raises a copy as a plain MouseWheel event.
 */
namespace OblaRo.Views
{
  using OblaRo.ViewModels;
  using System;
  using System.Linq;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using OblaRo.Windows.Views;
  using OblaRo.Extensions;

  /// <summary>
  /// Dockable view of the properties panel
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  [DockablePresentation(Position = DockPosition.DockedLeft, InsertAtBeginning = true, DesiredPaneWidth = 280f)]
  public partial class PropertiesView : PropertiesViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public PropertiesView() : base()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Each keystroke schedules its own rebuild 250 ms later. For example, three keys typed within
    /// 250 ms produce three rebuilds, and the last runs 250 ms after the final key.
    /// </summary>
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The wait runs on a thread-pool thread, and all control access is sent back through the
      // container's dispatcher.
      Task.Run(async () =>
      {
        await Task.Delay(250);

        await this.container.Dispatcher.InvokeAsync(() =>
        {
          // An element can have only one logical parent, so the grid is removed from its old
          // viewer before the new viewer takes it as Content; otherwise WPF would throw.
          if (this.grid.Parent is ScrollViewer scroll)
          {
            // Unhooking stops the discarded viewer from keeping a reference to this view through
            // the handler.
            scroll.PreviewMouseWheel -= this.ScrollViewer_PreviewMouseWheel;
            scroll.Content = null;
          }

          scroll = new ScrollViewer()
          {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = this.grid,
          };

          scroll.PreviewMouseWheel += this.ScrollViewer_PreviewMouseWheel;

          this.container.Child = scroll;
        });
      });
    }

    /// <summary>
    /// The row's own editor: the file browser or the date and time prompt.
    /// </summary>
    private void HandleShowPopupEditorClick(object sender, RoutedEventArgs e)
    {
      ((sender as FrameworkElement)?.DataContext as WriteablePropertyValue)?.ShowPopupEditor().HandleFaulted(LogAspect.UI);
    }

    /// <summary>
    /// Handler for preventing a scroll viewer from stealing the mouse wheel messages.
    /// </summary>
    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      // The incoming args are mid-route, and their RoutedEvent cannot be changed, so a new
      // instance copies the device, timestamp and delta.
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);

      eventArg.RoutedEvent = UIElement.MouseWheelEvent;
      eventArg.Source = e.Source;

      (sender as ScrollViewer).RaiseEvent(eventArg as RoutedEventArgs);

      // Marking the preview as handled stops the original wheel input, leaving only the copy
      // raised above.
      e.Handled = true;
    }
  }

  /// <summary>
  /// Base class for <see cref="PropertiesView"/>.
  /// </summary>
  public abstract class PropertiesViewBase : DockableViewBase<IPropertiesViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected PropertiesViewBase() : base()
    {
    }
  }
}
