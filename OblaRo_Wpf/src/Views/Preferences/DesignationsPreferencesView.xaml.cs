/*
 * Code-behind for the designations preferences pane, where each default or reset button forwards
 * to one method on the concrete view model. Most handlers route the returned task through Run, so
 * a missing view model and a faulted task are both dealt with in one place. Click order does not
 * matter, since the handlers share no state beyond the view model.
 */
using System.Threading.Tasks;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration()]
    public partial class DesignationsPreferencesView : ScrollingViewBase<IDesignationsPreferencesViewModel>
    {
        public DesignationsPreferencesView()
        {
            // Creates the designation text and scrolling controls from the markup; named fields
            // stay null until it runs.
            InitializeComponent();
        }

        /// <summary>
        /// Resolves to null unless the bound view model is exactly this concrete type or derives
        /// from it, which switches every handler off.
        /// </summary>
        private DesignationsPreferencesViewModel? Pane => ViewModel as DesignationsPreferencesViewModel;

        /// <summary>
        /// Takes a nullable task because Pane?.Method() evaluates to null when Pane is null. In
        /// that case the call to HandleFaulted is skipped, and otherwise the task is handed to it
        /// with the UI log aspect.
        /// </summary>
        private static void Run(Task? task) => task?.HandleFaulted(LogAspect.UI);

        private void HandlePauseIndicatorDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandlePauseIndicatorDefaultClick());

        private void HandleDesignationVideoPlaybackDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandleDesignationVideoPlaybackDefaultClick());

        private void HandleDocumentLinksDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandleDocumentLinksDefaultClick());

        private void HandleDesignationTextWithVideoDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandleDesignationTextWithVideoDefaultClick());

        private void HandleTranscriptTextPublishedAsTextOnlyDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandleTranscriptTextPublishedAsTextOnlyDefaultClick());

        private void HandleTranscriptViewerPaneDefaultClick(object sender, RoutedEventArgs e) => Run(Pane?.HandleTranscriptViewerPaneDefaultClick());

        private void HandleResetScrollingTextNormalColorsClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetScrollingTextNormalColors());

        private void HandleResetScrollingTextEmphasizedColorsClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetScrollingTextEmphasizedColors());

        private void HandleResetTranscriptTextNormalColorsClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetTranscriptTextNormalColors());

        private void HandleResetScrollingTextLineSpacingClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetScrollingTextLineSpacing());

        private void HandleResetScrollingTextLineCountClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetScrollingTextLineCount());

        private void HandleResetScrollingTextEmphasizedLineCountClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetScrollingTextEmphasizedLineCount());

        private void HandleResetUnsynchedTextOpacityClick(object sender, RoutedEventArgs e) => Run(Pane?.ResetUnsynchedTextOpacity());

        /// <summary>
        /// Unlike the handlers above, this calls the pane directly, and nothing it returns is
        /// passed to Run.
        /// </summary>
        private void HandleResetTranscriptTextLineSpacingClick(object sender, RoutedEventArgs e) => Pane?.ResetTranscriptTextLineSpacing();
    }
}
