/*
 * Dialog view that forwards the keep-both and replace button clicks to the view model's matching
 * methods and passes each returned result to HandleFaulted.
 */
using System.Windows;

using OblaRo.Extensions;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

[ServiceRegistration(ServiceInstanceScope.PerDependency)]
public partial class IdConflictDialogView : IdConflictDialogViewBase
{ // CLASS: IdConflictDialogView
    public IdConflictDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast targets the concrete view model, so a null ViewModel or another implementation of
    /// the interface makes the click do nothing.
    /// </summary>
    private void HandleKeepBothClick(object sender, RoutedEventArgs e)
        => (this.ViewModel as IdConflictDialogViewModel)?.HandleKeepBothClick().HandleFaulted();

    private void HandleReplaceClick(object sender, RoutedEventArgs e)
        => (this.ViewModel as IdConflictDialogViewModel)?.HandleReplaceClick().HandleFaulted();
} // CLASS: IdConflictDialogView
