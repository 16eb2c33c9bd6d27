/*
 * Dialog view model holding one settable AppUpdate.
 */
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IAppUpdateConfirmViewModel : IDialogViewModel
{
    AppUpdate AppUpdate  { get; set; }
}
