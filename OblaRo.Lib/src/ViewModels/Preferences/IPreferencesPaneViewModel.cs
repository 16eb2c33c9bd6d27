/*
 * Contract for one preferences pane. It reports dirtiness asynchronously, reloads with or without
 * case settings, validates synchronously and saves asynchronously. Panes share an
 * IPreferencesViewModelContext.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Humanizer;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Collections;

namespace OblaRo.ViewModels.Preferences
{
    public interface IPreferencesPaneViewModel : IViewModel
    {
        Task<bool> IsDirty();
        Task Reload(bool reloadCaseSettings);
        bool Validate();
        Task SaveChanges();
        IPreferencesViewModelContext ViewModelContext { get; }
        bool ShowAdvancedSettings { get; set; }
        bool IsVisible { get; set; }
    }
}
