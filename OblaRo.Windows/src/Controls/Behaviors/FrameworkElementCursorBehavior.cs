using System.Windows;
using OblaRo.Extensions;

namespace OblaRo.Windows.Controls.Behaviors {
  public partial class FrameworkElementCursorBehavior {
    /// <summary>
    /// Attached property that holds a FrameworkElement. Every change runs VisualCursorChanged.
    /// </summary>
    public static readonly DependencyProperty FrameworkElementCursorProperty = DependencyProperty.RegisterAttached (
      "FrameworkElementCursor", typeof(FrameworkElement), typeof(FrameworkElementCursorBehavior),
      new UIPropertyMetadata(null, VisualCursorChanged));

    public static object GetFrameworkElementCursor ( DependencyObject obj ) => (FrameworkElement)obj.GetValue(FrameworkElementCursorProperty);

    /// <summary>
    /// value is typed as object, but WPF's SetValue accepts only a FrameworkElement or null here.
    /// </summary>
    public static void SetFrameworkElementCursor ( DependencyObject obj , object value ) => obj.SetValue(FrameworkElementCursorProperty ,
    value);

    /// <summary>
    /// The element held becomes the cursor of the element it is set on; null gives back the
    /// default cursor.
    /// </summary>
    static void VisualCursorChanged ( DependencyObject d , DependencyPropertyChangedEventArgs e ) {
      if (d is FrameworkElement target)
        target.Cursor = (e.NewValue as FrameworkElement)?.ToCursor(target);
    }
  }
}
