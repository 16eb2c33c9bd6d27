/*
 * Non-generic dialog base tied to IAddBatesNumbersViewModel for the Bates-number view.
 */
using OblaRo.ViewModels;

namespace OblaRo.Windows.Views
{
    public abstract class AddBatesNumbersViewBase : DialogViewBase<IAddBatesNumbersViewModel>
    {
        protected AddBatesNumbersViewBase()
        {
        }
    }
}
