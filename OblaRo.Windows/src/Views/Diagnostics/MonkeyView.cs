/*
 * Code-behind for a window whose start and stop buttons call the asynchronous StartMonkey and
 * StopMonkey on the concrete view model.
 */
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for MonkeyView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class MonkeyView : MonkeyViewBase
{
    public MonkeyView() {
        InitializeComponent();
    }

    /// <summary>
    /// This is a downcast from the interface-typed ViewModel, and a null result makes both handlers
    /// do nothing.
    /// </summary>
    private OblaRo.ViewModels.Diagnostics.MonkeyViewModel? Monkey => this.ViewModel as OblaRo.ViewModels.Diagnostics.MonkeyViewModel;

    /// <summary>
    /// Neither handler awaits. Each returned task is passed to HandleFaulted instead.
    /// </summary>
    private void HandleStartClick(object sender, System.Windows.RoutedEventArgs e) => this.Monkey?.StartMonkey().HandleFaulted();

    private void HandleStopClick(object sender, System.Windows.RoutedEventArgs e) => this.Monkey?.StopMonkey().HandleFaulted();
}
    
public abstract class MonkeyViewBase
    : WindowViewBase<OblaRo.ViewModels.Diagnostics.IMonkeyViewModel>
{ }
