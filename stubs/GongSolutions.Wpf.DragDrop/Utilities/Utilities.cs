// Stand-in for GongSolutions.Wpf.DragDrop (not served by the package registry).
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class TypeUtilities
    {
        /// <summary>
        /// Copies the items into a list typed by the most derived type they all share (object when
        /// they share none, or there are none).
        /// </summary>
        public static IEnumerable CreateDynamicallyTypedList(IEnumerable source)
        {
            var items = source?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>();
            var type = CommonTypeOf(items);
            var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(type));
            foreach (var item in items)
                list.Add(item);
            return list;
        }

        private static Type CommonTypeOf(System.Collections.Generic.IList<object> items)
        {
            if (items.Count == 0 || items.Any(i => i is null))
                return typeof(object);
            var type = items[0].GetType();
            while (type != typeof(object) && !items.All(type.IsInstanceOfType))
                type = type.BaseType;
            return type;
        }
    }

    internal static class ItemsControlExtensions
    {
        /// <summary>Gets the item container of <paramref name="itemsControl"/> that holds <paramref name="element"/>.</summary>
        public static UIElement GetItemContainer(ItemsControl itemsControl, DependencyObject element)
        {
            while (element is not null && !ReferenceEquals(element, itemsControl))
            {
                if (element is UIElement uiElement && itemsControl.ItemContainerGenerator.ItemFromContainer(uiElement) != DependencyProperty.UnsetValue)
                    return uiElement;
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
