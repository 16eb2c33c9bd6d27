/*
 * Code-behind for the diagnostics preferences pane that sends two button clicks to the concrete
 * view model and hands each returned task to HandleFaulted.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class DiagnosticsPreferencesView : ScrollingViewBase<IDiagnosticsPreferencesViewModel>
    {
        public DiagnosticsPreferencesView()
        {
            // Loads the log output, size and location controls from the markup before any use.
            InitializeComponent();
        }

        /// <summary>
        /// Null when the bound view model is not this concrete type, and then both clicks do
        /// nothing.
        /// </summary>
        private DiagnosticsPreferencesViewModel? Pane => ViewModel as DiagnosticsPreferencesViewModel;

        private void HandleLogMaxSizeDefaultClick(object sender, RoutedEventArgs e) => Pane?.SetLogFileMaxSizeDefault().HandleFaulted(LogAspect.UI);

        private void HandleOpenLogFileLocationClick(object sender, RoutedEventArgs e) => Pane?.HandleOpenLogFileLocationClick().HandleFaulted(LogAspect.UI);
    }
}
