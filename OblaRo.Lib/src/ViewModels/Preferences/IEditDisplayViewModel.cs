/*
 * Dialog contract for editing a display's name, with a reset for it alone and an async reset for
 * all.
 */
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using OblaRo.Devices;
using OblaRo.Services;

namespace OblaRo.ViewModels.Preferences
{
    public interface IEditDisplayViewModel : IDialogViewModel
    {
        void ResetToDefault();
        Task ResetAllToDefault();
        IDisplay Display { get; set; }
        string Name { get; set; }
    }
}
