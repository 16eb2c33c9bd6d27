/*
 * Dialog model for ordering depositions: AddDepositions supplies them, Depositions exposes them
 * read-only, and Caption is settable.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IEditDepositionOrderViewModel : IDialogViewModel
{
    void AddDepositions(IReadOnlyList<Deposition> depos);

    IReadOnlyList<Deposition> Depositions { get; }

    string Caption { get; set; }
}
