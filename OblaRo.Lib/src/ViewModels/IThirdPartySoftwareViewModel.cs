/*
 * Dialog model with one method that shows the license for a given third-party software entry.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IThirdPartySoftwareViewModel : IDialogViewModel
{
    void ShowLicense(ThirdPartySoftware software);
}
