/*
 * Confirmation dialog model that holds the highlighters to be added as a settable read-only array.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IConfirmAddHighlightersViewModel : IDialogViewModel
{
    IReadOnlyArray<Highlighter> Highlighters { get; set; }
}
