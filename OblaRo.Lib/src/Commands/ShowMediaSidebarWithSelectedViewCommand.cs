/*
 * Adds a selection step in front of the sidebar command. When the parameter has no records,
 * TryPrepareParameter finds the last focused view that is a TTab or a TSidebar. If exactly one
 * item is selected there, it builds a new parameter from that item and the view's settings, with
 * ShowAllRecords off. It reports success only when the resulting parameter holds exactly one
 * record, so a null parameter with no focused view, an empty selection or a multi-item selection
 * all give false.
 */
using OblaRo.Collections;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public class ShowMediaSidebarWithSelectedViewCommand<TRootRecord, TTab, TSidebar>
    : ShowMediaSidebarViewCommandBase<TRootRecord>
    where TRootRecord : class, IParentRecord 
    where TTab : IMediaTabViewModel where TSidebar : IMediaSidebarViewModel
{
    public ShowMediaSidebarWithSelectedViewCommand(Func<MediaTreeSettings, IMediaSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
    }

    protected override bool TryPrepareParameter(ref IShowMediaSidebarViewCommandParameter? parameter)
    {
        if (parameter?.Records is null || parameter.Records.Count == 0)
        {
            if (CommandContext.NavigationService.TryGetLastFocused(out IMediaTreeViewModel? mtvm, 
                i => i is TTab || i is TSidebar))
            {
                IReadOnlyArray<ICaseRecord> selected = mtvm.SelectedItems;
                if (selected.Count == 1)
                {
                    parameter = new ShowMediaSidebarViewCommandParameter()
                    {
                        Records = selected,
                        ShowAllRecords = false,
                        Settings = mtvm.ViewModelContext.Settings
                    };
                }
            }
        }
        return parameter?.Records?.Count == 1;
    }
}
