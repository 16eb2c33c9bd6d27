using System.Windows;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration]
    public partial class EditDisplayView : EditDisplayViewBase
    {
        public EditDisplayView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Non-generic base so the XAML root can name a closed DialogViewBase type for the edit display
    /// dialog.
    /// </summary>
    public abstract class EditDisplayViewBase
        : DialogViewBase<IEditDisplayViewModel>
    {
    }
}
