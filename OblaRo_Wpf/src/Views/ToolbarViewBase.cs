/*
 * Fixes ViewBase to IToolbarViewModel as a non-generic base for the toolbar view.
 */
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    public abstract class ToolbarViewBase : ViewBase<IToolbarViewModel>
    {
    }
}
