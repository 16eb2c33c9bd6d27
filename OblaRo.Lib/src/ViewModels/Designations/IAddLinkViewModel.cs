/*
 * Dialog model that exposes a single read-only Link model.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IAddLinkViewModel : IDialogViewModel
{
    Link Link { get; }
}
