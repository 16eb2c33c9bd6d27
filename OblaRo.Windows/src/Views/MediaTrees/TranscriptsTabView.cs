/*
 * Code-behind for a tab item view bound to the transcripts tab view model. It only loads its XAML.
 */
namespace OblaRo.Windows.Views.MediaTrees;

/// <summary>
/// Interaction logic for TranscriptsTabView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class TranscriptsTabView
    : TabItemViewBase<OblaRo.ViewModels.MediaTrees.ITranscriptsTabViewModel>
{
    public TranscriptsTabView() {
        InitializeComponent();
    }
}
