using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.Presentation;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Presentation;

/// <summary>
/// Asks how to publish records that are not admitted while the publish lock is on: anyway, with
/// the lock turned off, or after admitting them or their parent.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class PublishLockDialogView : PublishLockDialogViewBase
{
    public PublishLockDialogView()
    {
        InitializeComponent();
    }

    private void HandleContinueClick(object sender, RoutedEventArgs e)
    {
        (ViewModel as PublishLockDialogViewModel)?.Continue().HandleFaulted();
    }

    private void HandleAdmitL1Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.AdmitL1AndContinue().HandleFaulted();
    }

    private void HandleCancelClick(object sender, RoutedEventArgs e)
    {
        CloseVM(default);
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model and its result.
/// </summary>
public abstract class PublishLockDialogViewBase : DialogViewBase<IPublishLockDialogViewModel, PublishLockDialogResult>
{
}
