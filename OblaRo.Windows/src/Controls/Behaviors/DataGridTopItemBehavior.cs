/*
 * Attached properties that scroll a DataGrid so the item set as TopItem appears one row below the
 * top. The item that then sits at the bottom of the viewport is written back to BottomItem. The
 * TopItem handler copies the grid's items into an array, finds the item's index, and uses that
 * index as the vertical offset of the grid's VirtualizingStackPanel. It reads the ScrollViewer's
 * viewport height as a count of rows to pick the bottom item. Writing BottomItem runs a handler
 * that does nothing.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Windows.Controls.Behaviors {
  public class DataGridTopItemBehavior {
    public static readonly DependencyProperty TopItemProperty = DependencyProperty.RegisterAttached (
      "TopItem", typeof(object), typeof(DataGridTopItemBehavior),
      new UIPropertyMetadata(null, TopItemPropertyChanged));

    public static readonly DependencyProperty BottomItemProperty = DependencyProperty.RegisterAttached (
      "BottomItem", typeof(object), typeof(DataGridTopItemBehavior),
      new UIPropertyMetadata(null, BottomItemPropertyChanged));

    public static object GetTopItem ( DependencyObject obj ) => obj.GetValue(TopItemProperty);

    public static void SetTopItem ( DependencyObject obj , object value ) => obj.SetValue(TopItemProperty , value);

    public static object GetBottomItem ( DependencyObject obj ) => obj.GetValue(BottomItemProperty);

    public static void SetBottomItem ( DependencyObject obj , object value ) => obj.SetValue(BottomItemProperty ,
    value);

    public static void TopItemPropertyChanged ( DependencyObject o , DependencyPropertyChangedEventArgs e ) {
      var dataGrid = o as DataGrid;

      var newValue = e.NewValue;

      // bottomValue starts as the requested item, so BottomItem echoes TopItem when there is no
      // data or no ScrollViewer.
      var bottomValue = e.NewValue;

      var index = 0;

      // Keeps one row above the requested item. An item at index 5 gives offset 4. Index 0 gives
      // max(0, -1) = 0, and a missing item gives IndexOf -1, so max(0, -2) = 0.
      const int indexOffset = 1;

      if (dataGrid is null) return;

      IList data = null;

      var dataSource = dataGrid.ItemsSource;

      // The items are copied so that the index and bottom lookups use a fixed array. An IList is
      // copied while the lock taken from its SyncRoot is held. Another enumerable that throws
      // IndexOutOfRangeException while being copied counts as empty.
      if (dataSource is IHasReadOnly) {
        data = dataSource.OfType<object>().ToReadOnly().ToArray();
      } else if (dataSource is IList list) {
        using var locker = list.SyncRoot.Lock();

        data = list.Cast<object>().ToArray();
      } else if (dataSource is not null) {
        try {
          data = dataSource.Cast<object>().ToArray();
        } catch (IndexOutOfRangeException) {
          data = Array.Empty<object>();
        }
      }

      if (newValue is not null && data is not null) {
        if (data.Count > 0)
          index = Math.Max(0 ,
            data.IndexOf(newValue) -
            indexOffset);

        if (index < 0 ||
            index >= data.Count)
          index = 0;
      }

      if (!dataGrid.TryFindVisualChild<VirtualizingStackPanel>(out var panel)) return;

      if (data is not null &&
          data.Count > 0 &&
          dataGrid.TryFindVisualChild<ScrollViewer>(out var scrollViewer)) {
        // Subtracts one row for the last visible index and one for the offset. With a viewport of
        // 10 rows and index 4, height is 8 and bottomIndex is 12, which is then limited to the
        // range 0 to Count - 1.
        var height = Math.Max(0 ,
          (int) scrollViewer.ViewportHeight - 1 -
          indexOffset);

        var bottomIndex = index + height;

        bottomIndex = bottomIndex.Constrain(0 , data.Count - 1);

        bottomValue = data[bottomIndex];
      }

      panel.SetVerticalOffset(index);

      dataGrid.UpdateLayout();

      // This is actually a workaround for when the DataGrid -ItemsSource-
      // is changed during runtime. It appears that another operation is
      // changing the offset after this operation completes.
      panel.SetVerticalOffset(index);

      // BottomItemPropertyChanged is empty, so this only stores the value.
      SetBottomItem(dataGrid , bottomValue);
    }

    public static void BottomItemPropertyChanged ( DependencyObject o , DependencyPropertyChangedEventArgs e ) {
    }
  }
}
