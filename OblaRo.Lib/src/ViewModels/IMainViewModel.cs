using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// The main window: its menu, workspace ribbon, dock and status bar, and the open case shown in
/// its header.
/// </summary>
public interface IMainViewModel : IWindowViewModel
{
    void HideWorkspaceRibbon();

    void ShowWorkspaceRibbon();

    IStatusBarViewModel StatusBarModel { get; }

    IMenuViewModel MenuModel { get; }

    IToolbarViewModel ToolbarModel { get; }

    IDockViewModel DockModel { get; }

    IThemeManager ThemeManager { get; }

    ISystemInfo System { get; }

    bool IsCaseOpen { get; }

    string? CaseName { get; }

    string? CaseFolderPath { get; }

    Drawing.Color BorderColor { get; }
}
