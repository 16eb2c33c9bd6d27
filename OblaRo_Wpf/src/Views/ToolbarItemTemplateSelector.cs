/*
 * Picks toolbar item templates. An Option<Workspace> gets the WorkspaceItemTemplate resource,
 * looked up from its container. Any other item, a container that is not a FrameworkElement, or a
 * failed lookup falls back to the base selector.
 */
using OblaRo.Models;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views
{
    public class ToolbarItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is Option<Workspace>)
            {
                var element = container as FrameworkElement;
                if (element != null &&
                    element.TryFindResource("WorkspaceItemTemplate") is DataTemplate template)
                {
                    return template;
                }
            }

            return base.SelectTemplate(item, container);
        }
    }
}
