/*
 * Date and time prompt dialog, registered with ServiceInstanceScope.PerDependency. When the value
 * field gets focus, all of its text is selected after a short delay.
 */
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class DateTimePromptDialogView : DateTimePromptDialogViewBase
    {
        public DateTimePromptDialogView() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Waits 100 ms and then selects the whole field. The await resumes on the WPF dispatcher
        /// context, so SelectAll runs on the UI thread.
        /// </summary>
        private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
        {
            await Task.Delay(100);
            ValueField.SelectAll();
        }
    }

    public abstract class DateTimePromptDialogViewBase : DialogViewBase<IDateTimePromptDialogViewModel>
    {

    }
}
