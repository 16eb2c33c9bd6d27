/*
 * Dialog contract holding optimize, backup and first-aid tool models. SelectedToolModel names the
 * active tool.
 */
using MvvmCross.ViewModels;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.ViewModels.Diagnostics
{
    public interface IDatabaseToolsViewModel : IDialogViewModel
    {
        IDatabaseOptimizeViewModel OptimizeModel { get; }
        IDatabaseBackupViewModel BackupModel { get; }
        IDatabaseFirstAidViewModel FirstAidModel { get; }
        IDatabaseToolViewModel SelectedToolModel { get; set; }
    }
}
