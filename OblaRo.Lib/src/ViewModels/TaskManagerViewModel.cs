/*
 * Backs a dialog that lists pending work items. The user can cancel every item or only the
 * selected one. Closing with Yes first asks for confirmation, because running tasks may not
 * finish. Changing the selection raises notifications for both SelectedWork and the derived
 * HasSelectedWork, so bindings on either stay current.
 */
using OblaRo.Collections;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITaskManagerViewModel))] 
public class TaskManagerViewModel
    : DialogViewModelBase, ITaskManagerViewModel
{
    string _message;
    string _footerMessage;
    IWork _selectedWork;

    public ObservableList<IWork> Work { get; } = [];
    
    public TaskManagerViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Pending Tasks";
        // Turns on view synchronization for Work, so changes to the list reach the bound view.
        SetViewSynchronizationEnabled(Work, true);
    }

    protected override async Task<bool> ValidateYesResult()
    {
        // The base validation result is awaited but not used; the answer comes only from the
        // confirmation dialog.
        await base.ValidateYesResult();

        var dlg = NavigationService.CreateMessageDialog();
        var message = "If you close now, then some running tasks may not finish and recent changes may be lost." + Str.Nl2 + "Do you want to continue?";
        dlg.Configure(MessageBox.WarningWithCancel(message, "Confirm", "Yes, Close Anyway", "No, Go Back", MessageBoxButtonOrder.YesNoCancel));

        // Only an explicit Yes closes the dialog; No and Cancel both keep it open.
        return await dlg.ShowDialog() == DialogResult.Yes;
    }

    public void StopAllWork()
    {
        // Each item gets a cancel request, enumerated through the ReadOnly view rather than the
        // live list.
        foreach(var work in Work.ReadOnly)
            work.TryCancel();
    }

    public void StopSelectedWork()
        => SelectedWork?.TryCancel();

    public IWork SelectedWork
    {
        get => _selectedWork;
        set
        {
            // A false result means the selection did not change, so no further notifications are
            // raised.
            if(!Notifier.SetProperty(ref _selectedWork, value))
                return;

            OnPropertyChanged(nameof(HasSelectedWork));
            OnPropertyChanged(nameof(SelectedWork));
        }
    }

    public bool HasSelectedWork => SelectedWork != null;

    public string Message
    {
        get => _message;
        set => Notifier.SetProperty(ref _message, value);
    }

    public string FooterMessage
    {
        get => _footerMessage;
        set => Notifier.SetProperty(ref _footerMessage, value);
    }
}
