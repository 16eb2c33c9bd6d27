/*
 * Code-behind for a tab item view bound to the audiovisuals tab view model. It only loads its
 * XAML.
 */
namespace OblaRo.Windows.Views.MediaTrees;

/// <summary>
/// Interaction logic for AudiovisualsTabView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class AudiovisualsTabView
    : TabItemViewBase<OblaRo.ViewModels.MediaTrees.IAudiovisualsTabViewModel> {
    public AudiovisualsTabView() {
        InitializeComponent();
    }
}
