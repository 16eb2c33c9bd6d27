/*
 * Abstract base for presentation tool options, holding one IsSelected flag that raises property
 * change notification through Notifier when set.
 */
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    public abstract class PresentationToolOptionViewModel : ViewModelBase
    {
        private bool _isSelected;

        protected PresentationToolOptionViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Notifier.SetProperty(ref _isSelected, value);
        }
    }
}
