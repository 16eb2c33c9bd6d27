/*
 * Abstract base for dialogs that work within one case: it hands the view-model context to the
 * dialog base and keeps the given case context for subclasses.
 */
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    public abstract class CaseScopedDialogViewModel : DialogViewModelBase, ICaseScopedViewModel
    {
        #region Construction

        protected CaseScopedDialogViewModel(ICaseContext caseContext, IViewModelContext viewModelContext) : base(viewModelContext)
        {
            CaseContext = caseContext;
        }

        #endregion

        #region Properties

        protected ICaseContext CaseContext { get; }

        #endregion
    }
}
