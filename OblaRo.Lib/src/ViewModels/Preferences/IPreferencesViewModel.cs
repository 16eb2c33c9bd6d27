/*
 * Preferences dialog contract holding the selected pane, an advanced-settings switch and a reset.
 */
using System.Runtime.CompilerServices;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Collections;

namespace OblaRo.ViewModels.Preferences
{
    public interface IPreferencesViewModel : IDialogViewModel
    {
        void Reset();
        bool ShowAdvancedSettings { get; set; }
        IPreferencesPaneViewModel SelectedPaneModel { get; set; }
    }
}
