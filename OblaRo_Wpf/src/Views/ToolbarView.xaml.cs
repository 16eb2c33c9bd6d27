using System.Windows;

namespace OblaRo.Views
{
    /// <summary>
    /// The workspace toolbar: one button a saved workspace, which opens it, and a button that hides
    /// the toolbar.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.PerDependency)]
    public partial class ToolbarView : ToolbarViewBase
    {
        public ToolbarView()
        {
            InitializeComponent();
        }

        private void HandleHideClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.HideWorkspaceRibbon();
        }
    }
}
