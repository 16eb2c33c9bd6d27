/*
 * Fixes the generic window view base to the main view model, giving a non-generic base type.
 */
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    public class MainViewBase : WindowViewBase<IMainViewModel>
    {

    }
}
