/*
 * Edit color dialog, registered with ServiceInstanceScope.PerDependency. The view copies the
 * custom color list's multi-selection into the view model, and the add and remove buttons act on
 * that copy and on the selected color.
 */
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Collections;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class EditColorView : EditColorViewBase
    {
        public EditColorView() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when ViewModel is unset or is not an EditColorViewModel, and every handler then
        /// does nothing.
        /// </summary>
        private EditColorViewModel? Model => ViewModel as EditColorViewModel;

        /// <summary>
        /// Each selection change replaces SelectedCustomColors with the list's full current
        /// selection. Items that are not IColorViewModel are dropped, so the remove button only
        /// sees colors.
        /// </summary>
        private void HandleCustomColorSelectionChanged(object sender, SelectionChangedEventArgs e)
            => Model?.SelectedCustomColors.SetItems(CustomColorList.SelectedItems.OfType<IColorViewModel>().ToReadOnly());

        private void HandleAddCustomColorClick(object sender, RoutedEventArgs e) => Model?.AddSelectedToCustomColors();

        private void HandleRemoveCustomColorsClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedCustomColors();
    }

    public abstract class EditColorViewBase : DialogViewBase<IEditColorViewModel>
    {

    }
}
