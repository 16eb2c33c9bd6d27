using System.Windows;

using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

[ServiceRegistration(ServiceInstanceScope.PerDependency)]
public partial class MediaRegistrationContextualMenuView
    : ContextualMenuViewBase<IMediaRegistrationContextualMenuViewModel>
{ // CLASS: MediaRegistrationContextualMenuView

    /// <summary>
    /// Registered per dependency, so each resolve gets a fresh menu instance.
    /// </summary>
    public MediaRegistrationContextualMenuView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Click handler wired from markup; it does nothing, so menu actions must come from the view
    /// model.
    /// </summary>
    private void MenuItem_Click(
        object sender,
        RoutedEventArgs e
    ) { // METHOD: MenuItem_Click
    } // METHOD: MenuItem_Click
} // CLASS: MediaRegistrationContextualMenuView
