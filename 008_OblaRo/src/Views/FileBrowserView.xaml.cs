using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    /// <summary>
    /// Non-generic base for the XAML root, closing DockableViewBase over IFileBrowserViewModel.
    /// </summary>
    public abstract class FileBrowserViewBase : DockableViewBase<IFileBrowserViewModel>
    {
        protected FileBrowserViewBase() { }
    }

    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    [DockablePresentation(Position = DockPosition.DockedLeft, InsertAtBeginning = true)]
    public partial class FileBrowserView : FileBrowserViewBase
    {
        public FileBrowserView()
        {
            this.InitializeComponent();
        }
    }
}
