using OblaRo.ViewModels;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for TimecodePromptDialogView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class TimecodePromptDialogView : TimecodePromptDialogViewBase
    {
        public TimecodePromptDialogView()
        {
            InitializeComponent();
        }

        private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus can sometimes steal the focus from the field, so we
            // delay just a bit so that it keeps it's hands off and lets us grab it.
            await Task.Delay(100);
            // Resumes on the UI thread after the delay; each time the field gains focus its whole
            // text is selected again.
            ValueField.SelectAll();
        }
    }
}
