/*
 * Code-behind for a database first-aid view whose browse and recover buttons start asynchronous
 * operations on the concrete view model.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for DatabaseFirstAidView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class DatabaseFirstAidView
    : ViewBase<OblaRo.ViewModels.Diagnostics.IDatabaseFirstAidViewModel>
{
    public DatabaseFirstAidView() {
        InitializeComponent();
    }

    private DatabaseFirstAidViewModel? FirstAid => this.ViewModel as DatabaseFirstAidViewModel;

    /// <summary>
    /// The click handler does not await. The returned task is handed to HandleFaulted, and when
    /// FirstAid is null the whole ?. chain, HandleFaulted included, is skipped.
    /// </summary>
    private void HandleBrowseClick(object sender, RoutedEventArgs e) => this.FirstAid?.BrowseForDatabase().HandleFaulted();

    private void HandleRecoverClick(object sender, RoutedEventArgs e) => this.FirstAid?.RecoverDatabase().HandleFaulted();
}
