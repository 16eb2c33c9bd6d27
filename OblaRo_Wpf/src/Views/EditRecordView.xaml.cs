/*
 * Edit record dialog, registered with ServiceInstanceScope.PerDependency. It selects the name text
 * shortly after that field gets focus and has a helper that focuses the first visible field out of
 * Id, Name and Bates number.
 */
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class EditRecordView : EditRecordViewBase
    {
        public EditRecordView() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Waits 100 ms and then selects the whole name, resuming on the UI thread after the await.
        /// </summary>
        private async void NameField_GotFocus(object sender, RoutedEventArgs e)
        {
            await Task.Delay(100);
            NameField.SelectAll();
        }

        /// <summary>
        /// The checks run in order Id, Name, Bates number, so only the first visible field gets
        /// focus. Nothing happens if no view model is set or none of the three is visible.
        /// </summary>
        private void OnViewModelAttached()
        {
            var vm = ViewModel;
            if (vm is null) return;
            if (vm.IsIdVisible)
            {
                IdField.Focus();
                IdField.SelectAll();
            }
            else if (vm.IsNameVisible)
            {
                NameField.Focus();
                NameField.SelectAll();
            }
            else if (vm.IsBatesNumberVisible)
            {
                BatesNumberField.Focus();
                BatesNumberField.SelectAll();
            }
        }
    }

    public class EditRecordViewBase : DialogViewBase<IEditRecordViewModel>
    {
        public EditRecordViewBase() : base()
        {

        }
    }
}
