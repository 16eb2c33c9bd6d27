/*
 * Gives media registration dialogs a non-generic base bound to IMediaRegistrationViewModel.
 */
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration
{
    public abstract class MediaRegistrationViewBase : DialogViewBase<IMediaRegistrationViewModel>
    {

    }
}
