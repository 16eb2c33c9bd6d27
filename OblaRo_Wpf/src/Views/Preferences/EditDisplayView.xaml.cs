/*
 * Code-behind for the display-settings dialog, with two reset buttons that forward to the view
 * model; if no view model is attached, neither button does anything.
 */
using System.Windows;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;
using OblaRo.Extensions;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration]
    public partial class EditDisplayView : EditDisplayViewBase
    {
        public EditDisplayView()
        {
            InitializeComponent();
        }

        private void HandleResetToDefaultClick(object sender, RoutedEventArgs e) => ViewModel?.ResetToDefault();

        /// <summary>
        /// Unlike the single reset, ResetAllToDefault returns a task, so its faults go to
        /// HandleFaulted under the UI log aspect.
        /// </summary>
        private void HandleResetAllToDefaultClick(object sender, RoutedEventArgs e) => ViewModel?.ResetAllToDefault().HandleFaulted(LogAspect.UI);
    }

    public abstract class EditDisplayViewBase
        : DialogViewBase<IEditDisplayViewModel>
    {
    }
}
