/*
 * Dialog contract exposing an observable list of Bates number strings.
 */
using OblaRo.Collections;

namespace OblaRo.ViewModels.MediaRegistration
{
    public interface IBatesConflictDialogViewModel : IDialogViewModel
    {
        IObservableList<string> BatesNumbers { get; }
    }
}
