/*
 * Contract for a dockable log view model. Its only declared member toggles filtering by a log
 * level.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Hints;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Diagnostics
{
    public interface ILogViewModel: IDockableViewModel
    {
        void ToggleFilter(OblaRo.Services.LogLevel level);
    }
}
