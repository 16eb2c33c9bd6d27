using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// The workspace ribbon: the saved workspaces to pick from.
/// </summary>
public interface IToolbarViewModel : IViewModel
{
    void HideWorkspaceRibbon();

    Options<Workspace> Workspaces { get; }
}
