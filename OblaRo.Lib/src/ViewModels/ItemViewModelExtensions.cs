/*
 * Collects the Item of each view model into a new list through SelectToListWhereNotNull.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.ViewModels;

public static class ItemViewModelExtensions
{
	public static List<TItem> ToItems<TItem>(this IReadOnlyList<IItemViewModel<TItem>> viewModels)
		where TItem : class =>
		viewModels.SelectToListWhereNotNull(i => i.Item);
}
