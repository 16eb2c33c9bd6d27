/*
 * Dialog model that takes case records to export and exposes the output folder path read-only.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IVideoExportViewModel : IDialogViewModel
{
    IReadOnlyArray<ICaseRecord> Records { get; set; }

    string OutputFolderPath { get; }
}
