/*
 * Groups the designation-tool commands as read-only properties, so callers reach each one by its
 * own interface type instead of looking it up at run time. The container only exposes the
 * commands; it holds no further state and asks for no order of calls.
 */
using OblaRo.Commands.Designations;

namespace OblaRo.Commands;

/// <summary>
///   Contains <see cref="ICommand"/> instances used by the designation tools.
/// </summary>

public interface IDesignationCommands
{
    IAddDesignationCommand AddDesignation { get; }

    ISplitDesignationListCommand SplitDesignationList { get; }

    ISaveTunePositionCommand SaveTunePosition { get; }

    ISaveTunePositionAndSelectNextCommand SaveTunePositionAndSelectNext { get; }

    IClearLinkedMediaCommand ClearLinkedMedia { get; }

    IToggleScrollingTextCommand ToggleScrollingText { get; }

    IToggleVideoCommand ToggleVideo { get; }

    IToggleLinkSplitScreenCommand ToggleLinkSplitScreen { get; }

    IPreviewTunePositionCommand PreviewTunePosition { get; }
}
