/*
 * Fixes DialogViewBase to ITaskManagerViewModel as a non-generic base for the view.
 */
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    public abstract class TaskManagerViewBase : DialogViewBase<ITaskManagerViewModel>
    {
    }
}
