/*
 * Declares what the main menu binds to: two actions, the command parameters its import, export,
 * update-check and sidebar items pass on, five recent-case slots each paired with a flag, and the
 * workspace and transcript-syncher state its items use.
 */
using OblaRo.Commands;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// The main menu: the parameters its items hand to their commands, and the recent cases.
/// </summary>
public interface IMenuViewModel : IViewModel
{
    void OpenLogFileLocation();

    void ShowAbout();

    CheckForUpdatesCommandParameter CheckForUpdatesCommandParameter { get; }

    ImportCommandParameter ImportDesignationScriptsCommandParameter { get; }

    ImportCommandParameter ImportMediaScriptsCommandParameter { get; }

    ImportCommandParameter ImportTimelineScriptsCommandParameter { get; }

    ImportCommandParameter ImportNotebooksCommandParameter { get; }

    ImportCommandParameter ImportMediaBatesNumbersCommandParameter { get; }

    ImportCommandParameter ImportMediaNamesCommandParameter { get; }

    ExportCommandParameter ExportExhibitListCommandParameter { get; }

    ShowMediaSidebarViewCommandParameter ShowMediaSidebarCommandParameter { get; }

    /// <summary>
    /// The five recent cases are fixed slots rather than a list, so each menu item binds to its own
    /// property and its HasRecentCaseN partner.
    /// </summary>
    string? RecentCase1 { get; }

    string? RecentCase2 { get; }

    string? RecentCase3 { get; }

    string? RecentCase4 { get; }

    string? RecentCase5 { get; }

    bool HasRecentCase1 { get; }

    bool HasRecentCase2 { get; }

    bool HasRecentCase3 { get; }

    bool HasRecentCase4 { get; }

    bool HasRecentCase5 { get; }

    Workspace ShowAllWorkspace { get; set; }

    bool IsTranscriptSyncherVisible { get; }
}
