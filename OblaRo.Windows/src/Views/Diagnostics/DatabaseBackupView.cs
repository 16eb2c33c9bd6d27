/*
 * Forwards the backup screen's button clicks to the concrete backup view model. Each handler reads
 * the view model through Backup and starts the matching operation. Tasks returned by the
 * asynchronous operations go to HandleFaulted instead of being awaited, so the click handler
 * returns without waiting for them.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseBackupView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DatabaseBackupView
    : ViewBase<OblaRo.ViewModels.Diagnostics.IDatabaseBackupViewModel>
{
    /// <summary>
    /// Loads the XAML, which declares no named elements of its own.
    /// </summary>
    public DatabaseBackupView() {
        InitializeComponent();
    }

    /// <summary>
    /// Null when no view model is set or it is another IDatabaseBackupViewModel implementation;
    /// every handler then does nothing through the ?. call.
    /// </summary>
    private DatabaseBackupViewModel? Backup => this.ViewModel as DatabaseBackupViewModel;

    private void HandleCreateBackupClick(object sender, RoutedEventArgs e) => this.Backup?.CreateBackup().HandleFaulted();

    private void HandleCheckBackupsClick(object sender, RoutedEventArgs e) => this.Backup?.CheckBackups().HandleFaulted();

    /// <summary>
    /// Unlike the other handlers, CancelCheck's result is not passed to HandleFaulted.
    /// </summary>
    private void HandleCancelCheckClick(object sender, RoutedEventArgs e) => this.Backup?.CancelCheck();

    private void HandleRestoreClick(object sender, RoutedEventArgs e) => this.Backup?.RestoreSelectedBackup().HandleFaulted();

    private void HandleDeleteClick(object sender, RoutedEventArgs e) => this.Backup?.DeleteSelectedBackup().HandleFaulted();

    private void HandleShowInFilesystemClick(object sender, RoutedEventArgs e) => this.Backup?.ShowSelectedBackupInFilesystem().HandleFaulted();
}
