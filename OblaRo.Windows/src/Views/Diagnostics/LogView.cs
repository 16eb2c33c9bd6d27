/*
 * Code-behind for the docked log pane. Each toolbar button and the message list's selection change
 * is passed straight to the pane's view model, and the view keeps no state of its own. Every
 * handler goes through LogModel, so all of them depend on the view model being the concrete
 * LogViewModel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for LogView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
[OblaRo.Views.DockablePresentation(
    Position             = OblaRo.DockPosition.DockedBottom,
    DesiredPaneHeight    = 250F,
    InsertAtBeginning    = true)]
public partial class LogView
    : DockableViewBase<OblaRo.ViewModels.Diagnostics.ILogViewModel> {
    /// <summary>
    /// The dock attribute places this pane first in the bottom area at a desired height of 250.
    /// </summary>
    public LogView() {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when no view model is set or when the view model is some other ILogViewModel.
    /// In that case every handler below quietly does nothing, because each one uses a
    /// null-conditional call.
    /// </summary>
    private LogViewModel? LogModel => this.ViewModel as LogViewModel;

    /// <summary>
    /// The diagnostic button toggles the Information level, so the handler's name and the level it
    /// filters differ.
    /// </summary>
    private void HandleToggleDiagnosticClick(object sender, RoutedEventArgs e) => this.LogModel?.ToggleFilter(LogLevel.Information);

    private void HandleToggleWarningClick(object sender, RoutedEventArgs e) => this.LogModel?.ToggleFilter(LogLevel.Warning);

    private void HandleToggleErrorClick(object sender, RoutedEventArgs e) => this.LogModel?.ToggleFilter(LogLevel.Error);

    private void HandleShowAllClick(object sender, RoutedEventArgs e) => this.LogModel?.ShowAll();

    private void HandleShowErrorsClick(object sender, RoutedEventArgs e) => this.LogModel?.ShowErrors();

    private void HandleCopyClick(object sender, RoutedEventArgs e) => this.LogModel?.CopyMessage();

    private void HandleCopyAllClick(object sender, RoutedEventArgs e) => this.LogModel?.CopyAllMessages();

    /// <summary>
    /// Clearing goes only through the view model. The list's selection is updated afterwards
    /// through the selection handler below, if the list raises that event.
    /// </summary>
    private void HandleClearClick(object sender, RoutedEventArgs e) => this.LogModel?.ClearMessages();

    /// <summary>
    /// The list's selection is the view model's selected messages.
    /// </summary>
    private void HandleMessagesSelectionChanged(object sender, SelectionChangedEventArgs e)
        => this.LogModel?.SelectedMessages.SetItems(((ListView)sender).SelectedItems.OfType<LogMessage>().ToReadOnly());
}
