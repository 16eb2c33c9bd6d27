using MvvmCross.Platforms.Wpf.Views;
using OblaRo.ViewModels;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Views
{
    /// <summary>
    /// Interaction logic for TextPromptDialogView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Global)]
    public partial class TextPromptDialogView : TextPromptDialogViewBase
    {
        public TextPromptDialogView()
        {
            InitializeComponent();
        }

        private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus can sometimes steal the focus from the field, so we
            // delay just a bit so that it keeps it's hands off and lets us grab it.
            await Task.Delay(100);
            // The await resumes on the dispatcher, so this runs on the UI thread and reselects all
            // text on every focus gain.
            ValueField.SelectAll();
        }
    }
}
