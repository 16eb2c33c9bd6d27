/*
 * Confirmation dialog model that carries one settable SupressConfirmation flag.
 */
namespace OblaRo.ViewModels.Designations;

public interface IConfirmUpdateTunePositionViewModel : IDialogViewModel
{
    bool SupressConfirmation { get; set; }
}
