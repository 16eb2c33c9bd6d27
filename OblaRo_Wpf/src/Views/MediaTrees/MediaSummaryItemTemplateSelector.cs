/*
 * Picks a media summary item's data template by looking up a resource keyed by the item's
 * Category, starting from the container.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	public class MediaSummaryItemTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate( object obj, DependencyObject container )
		{
			if (obj is IMediaSummaryItemViewModel mediaSummaryItemViewModel)
			{
				if (container is FrameworkElement frameworkElement)
				{
					if (frameworkElement.TryFindResource( mediaSummaryItemViewModel.Category ) is DataTemplate dataTemplate)
					{
						return dataTemplate;
					}
				}
			}
			
			// Reached for other item types, for containers that are not framework elements, or
			// when no template resource matches.
			return base.SelectTemplate( obj, container );
		}
	}
}
