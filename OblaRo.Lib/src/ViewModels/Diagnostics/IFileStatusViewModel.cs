/*
 * Dialog contract listing file statuses, with status and footer text and a default name for saving
 * to a file.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.ViewModels.Diagnostics
{
    public interface IFileStatusViewModel : IDialogViewModel
    {
        IReadOnlyArray<IFileStatus> Items { get; set; }
        string Status { get; set; }
        string Footer { get; set; }
        string SaveToFileDefaultName { get; set; }
    }
}
