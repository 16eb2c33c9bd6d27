/*
 * Dialog contract that adds an error message with optional details and returns a bool
 * asynchronously.
 */
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.ViewModels.Diagnostics
{
    public interface IErrorViewModel : IDialogViewModel
    {
        Task<bool> AddError(string message, string details = null);
    }
}
