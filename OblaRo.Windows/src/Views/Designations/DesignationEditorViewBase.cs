/*
 * Abstract, non-generic base that ties the dockable view to IDesignationEditorViewModel.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Windows.Views.Designations
{
    public abstract class DesignationEditorViewBase : DockableViewBase<IDesignationEditorViewModel>
    {
        protected DesignationEditorViewBase()
        {
        }
    }
}
