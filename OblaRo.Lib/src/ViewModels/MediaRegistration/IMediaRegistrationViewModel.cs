/*
 * Dialog contract exposing read-only media registrations plus two mutable observable lists: the
 * registration candidates and the selected candidates.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.MediaRegistration
{
    public interface IMediaRegistrationViewModel : IDialogViewModel
    {
        IReadOnlyArray<OblaRo.Models.MediaRegistration> Registrations { get; }
        /// <summary>
        /// Mutable, unlike Registrations, so selection can change the list directly.
        /// </summary>
        ObservableList<OblaRo.Models.MediaRegistration> SelectedRegistrationCandidates { get; }
        ObservableList<OblaRo.Models.MediaRegistration> RegistrationCandidates { get; }
    }
}
