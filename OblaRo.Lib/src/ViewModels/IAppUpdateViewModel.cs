/*
 * Dialog view model over a settable array of updates with a nullable selection; HasAppUpdate and
 * SuppressSelectedAppUpdate are read-only.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IAppUpdateViewModel : IDialogViewModel
{
    bool HasAppUpdate  { get; }
    AppUpdate? SelectedAppUpdate  { get; set; }
    IReadOnlyArray<AppUpdate> AppUpdates  { get; set; }
    bool SuppressSelectedAppUpdate  { get; }
}
