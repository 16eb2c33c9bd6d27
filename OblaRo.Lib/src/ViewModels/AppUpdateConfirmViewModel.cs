/*
 * Holds the single AppUpdate that an update confirmation dialog shows, with a dialog title of
 * "Update". Each assignment goes through the shared Notifier so that views bound to the dialog can
 * follow changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using OblaRo.Models;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAppUpdateConfirmViewModel))]
public class AppUpdateConfirmViewModel : DialogViewModelBase, IAppUpdateConfirmViewModel
{
    private AppUpdate _value;

    public AppUpdateConfirmViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Update";
    }

    public AppUpdate AppUpdate
    {
        get => _value;
        set => Notifier.SetProperty(ref _value, value);
    }
}
