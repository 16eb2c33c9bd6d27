/*
 * Picks a data template for each media summary item by looking up a resource whose key is the
 * item's Category string.
 */
using OblaRo.ViewModels.MediaTrees;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Windows.Views.MediaTrees
{
    public class MediaSummaryItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Resolve
            IMediaSummaryItemViewModel viewModel;
            FrameworkElement element;
            // Items that are not media summary view models, or containers that are not framework
            // elements, fall back to the default selection, which returns null.
            if((viewModel = item as IMediaSummaryItemViewModel) == null ||
               (element = container as FrameworkElement) == null)
            {
                return base.SelectTemplate(item, container);
            }

            // Return
            string category = viewModel.Category;
            // An unknown category, or a matching resource that is not a DataTemplate, yields null
            // instead of an exception.
            return element.TryFindResource(category) as DataTemplate;
        }
    }
}
