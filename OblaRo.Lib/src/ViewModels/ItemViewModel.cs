/*
 * A non-generic item view model over object items, passing each constructor straight to
 * ItemViewModelBase<object>.
 */
namespace OblaRo.ViewModels;

public class ItemViewModel : ItemViewModelBase<object>
{
	public ItemViewModel(IViewModelContext viewModelContext) : base(viewModelContext) { }

	public ItemViewModel(object item, IViewModelContext viewModelContext) : base(item, viewModelContext) { }

	public ItemViewModel(object item, string name, IViewModelContext viewModelContext) : base(
		item, name, viewModelContext)
	{ }
}
