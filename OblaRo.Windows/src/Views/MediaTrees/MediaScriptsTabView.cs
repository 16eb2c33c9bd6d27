/*
 * Code-behind for a tab item view bound to the media scripts tab view model. It only loads its
 * XAML.
 */
namespace OblaRo.Windows.Views.MediaTrees;

/// <summary>
/// Interaction logic for MediaScriptsTabView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class MediaScriptsTabView
    : TabItemViewBase<OblaRo.ViewModels.MediaTrees.IMediaScriptsTabViewModel> {
    public MediaScriptsTabView() {
        InitializeComponent();
    }
}
