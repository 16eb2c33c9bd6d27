/*
 * A single shared toolbar model that mirrors the workspaces in the user-interface settings as
 * named options. The list is rebuilt whenever a view attaches and whenever the settings' workspace
 * collection changes. Each option is labeled with the workspace name and carries the workspace
 * itself.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IToolbarViewModel))]
public class ToolbarViewModel
    : ViewModelBase, IToolbarViewModel
{
    public Options<Workspace> Workspaces { get; } = new();

    public ToolbarViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // Subscribed once in the constructor; this single instance keeps the handler for its
        // lifetime.
        OblaRoContext.AppSettings.UserInterface.Workspaces.ItemsChanged += Workspaces_ItemsChanged;
        SetViewSynchronizationEnabled(Workspaces, true);
    }

    public void HideWorkspaceRibbon() => OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = false;

    protected override void OnViewAttached()
    {
        base.OnViewAttached();
        RefreshWorkspaces();
    }

    void RefreshWorkspaces()
    {
        // The options are rebuilt from the settings each time rather than patched from the change
        // details.
        var items = OblaRoContext.AppSettings.UserInterface.Workspaces.ReadOnly
                                .SelectToReadOnly(w => Option.Create(w.Name, w));

        Workspaces.SetItems(items, default);
    }

    void Workspaces_ItemsChanged(object sender, CollectionChangeEventArgs<Workspace> e)
    {
        RefreshWorkspaces();
    }
}
