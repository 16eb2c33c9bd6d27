/*
 * When attached, replaces the contents of a list-valued property on the element with the entries
 * of Value. The property is found by the name in Property, using reflection on the element's
 * runtime type. It is read, cleared and refilled once, in OnAttached; neither property has a
 * change callback, so later changes to Property or Value are not applied.
 */
using System.Collections;
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace OblaRo.Windows.Controls.Behaviors {
  public class CollectionSetterBehavior : Behavior<FrameworkElement> {
    public static readonly DependencyProperty PropertyProperty = DependencyProperty.Register(
      "Property", typeof(string), typeof(CollectionSetterBehavior),
      new UIPropertyMetadata(null));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
      "Value", typeof(IList), typeof(CollectionSetterBehavior),
      new UIPropertyMetadata(null));

    public string Property {
      get => (string) GetValue(PropertyProperty);
      set => SetValue(PropertyProperty , value);
    }

    public IList Value {
      get => (IList) GetValue(ValueProperty);
      set => SetValue(ValueProperty , value);
    }

    protected override void OnAttached() {
      var propertyInfo = AssociatedObject.GetType().GetProperty(Property);

      var list = propertyInfo.GetGetMethod().Invoke(AssociatedObject , null) as IList;

      // The list instance returned by the getter is changed in place, so the target property needs
      // no setter.
      list.Clear();

      foreach (var entry in Value) list.Add(entry);
    }
  }
}
