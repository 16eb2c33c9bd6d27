/*
 * Context menu code-behind that routes item clicks to the registration view model the menu is
 * opened for. Each handler resolves that view model through Registration, calls one bulk action on
 * the current selection, and passes the returned result to HandleFaulted.
 */
using System.Windows;

using OblaRo.Extensions;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

[ServiceRegistration(ServiceInstanceScope.PerDependency)]
public partial class MediaRegistrationContextualMenuView
    : ContextualMenuViewBase<IMediaRegistrationContextualMenuViewModel>
{ // CLASS: MediaRegistrationContextualMenuView

    public MediaRegistrationContextualMenuView()
    {
        InitializeComponent();
    }

    private void MenuItem_Click(
        object sender,
        RoutedEventArgs e
    ) { // METHOD: MenuItem_Click
    } // METHOD: MenuItem_Click

    /// <summary>
    /// Null when there is no view model or its Target is not a MediaRegistrationViewModel; in that
    /// case the null-conditional calls below do nothing.
    /// </summary>
    private MediaRegistrationViewModel? Registration => this.ViewModel?.Target as MediaRegistrationViewModel;

    private void HandleCheckSelectedClick(object sender, RoutedEventArgs e) => this.Registration?.CheckSelected().HandleFaulted();

    private void HandleUncheckSelectedClick(object sender, RoutedEventArgs e) => this.Registration?.UncheckSelected().HandleFaulted();

    private void HandleEditSelectedIdsClick(object sender, RoutedEventArgs e) => this.Registration?.EditSelectedIds().HandleFaulted();

    private void HandleEditSelectedNamesClick(object sender, RoutedEventArgs e) => this.Registration?.EditSelectedNames().HandleFaulted();
} // CLASS: MediaRegistrationContextualMenuView
