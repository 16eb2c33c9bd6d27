/*
 * Keeps InsertionIndex in step with the caret of the attached TextBox, in both directions. Each
 * selection change copies CaretIndex into InsertionIndex, and a non-negative InsertionIndex moves
 * the caret. The SelectionChanged handler is added in OnAttached and removed in OnDetaching.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace OblaRo.Windows.Controls.Behaviors {
  public class TextBoxBehaviors : Behavior<TextBox> {
    public static readonly DependencyProperty InsertionIndexProperty = DependencyProperty.Register(
      "InsertionIndex", typeof(int), typeof(TextBoxBehaviors),
      new UIPropertyMetadata(-1, InsertionIndexPropertyChanged));

    public int InsertionIndex {
      get => (int) GetValue(InsertionIndexProperty);
      set => SetValue(InsertionIndexProperty , value);
    }

    protected override void OnAttached () {
      base.OnAttached();

      AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
    }

    protected override void OnDetaching () {
      base.OnDetaching();

      AssociatedObject.SelectionChanged -= AssociatedObject_SelectionChanged;
    }

    private void AssociatedObject_SelectionChanged ( object sender , RoutedEventArgs e ) {
      // This runs InsertionIndexPropertyChanged, which sets the caret to the index that was just
      // read from it.
      InsertionIndex = AssociatedObject.CaretIndex;
    }

    public static int GetInsertionIndex ( DependencyObject obj ) => (int) obj.GetValue(InsertionIndexProperty);

    public static void SetInsertionIndex ( DependencyObject obj , int value ) => obj.SetValue(InsertionIndexProperty ,
    value);

    public static void InsertionIndexPropertyChanged ( DependencyObject o , DependencyPropertyChangedEventArgs e ) {
      // Acts only when o is this behavior and it is attached. Values set before attachment are
      // stored but do not move the caret.
      var textBox = (o as TextBoxBehaviors)?.AssociatedObject;

      // At this point, OnAttached() has not been called
      if (textBox is not null) {
        var value = e.NewValue;

        // Negative values, including the default -1, leave the caret where it is.
        if (value is int index && index >= 0) textBox.CaretIndex = index;
      }
    }
  }
}
