/*
 * Contextual menu contract whose Target is the media registration view model it acts on.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaRegistration
{
    public interface IMediaRegistrationContextualMenuViewModel : IContextualMenuViewModel
    {
        IMediaRegistrationViewModel Target { get; }
    }
}
