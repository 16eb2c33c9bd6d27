/*
 * Opens or refreshes a media sidebar for this tab's records. ShowInSidebar asks
 * GetRecordsForSidebar for either the single TRoot record enclosing the tree selection or every
 * tree item's record. It then reloads the last open sidebar of type TSidebar, or, when none is
 * open or a new one is requested, runs the command from GetSidebarCommand with those records.
 */
using OblaRo.Models;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Commands;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>A base tab for the media-trees.</summary>
public abstract class MediaTabViewModelBase<TRoot, TSidebar> : MediaTabViewModelBase<TRoot>
    where TRoot : class, ICaseRecord
    where TSidebar : class, IMediaSidebarViewModel
{
    #region Abstract / Virtual Methods...

    /// <summary>Gets the sidebar command for <typeparamref name="TSidebar" />.</summary>
    protected abstract ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand();

    #endregion

    /// <summary>Initializes a new instance of the <see cref="MediaTabViewModelBase{TRoot, TSidebar}" /> class.</summary>
    protected MediaTabViewModelBase(IMediaTreeContext<TRoot> mediaTreeContext) : base(mediaTreeContext) 
    {
    }

    #region Virtual Methods...

    /// <summary>Creates or adds to the media tab view.</summary>
    public virtual async Task ShowInSidebar(MediaSidebarOptions option)
    {
        // Without the selected-record flag, the sidebar is told that it shows all records.
        var showAll = !option.HasFlag(MediaSidebarOptions.SelectedRecordFlag);

        var records = GetRecordsForSidebar(option);
        if (records.Count == 0 && showAll)
        {
            showAll = false;
            option &= ~MediaSidebarOptions.SelectedRecordFlag;
            records = GetRecordsForSidebar(option);
        }

        // Unless a new sidebar is requested, the most recently opened sidebar of this type is
        // reused and no command runs.
        if (!option.HasFlag(MediaSidebarOptions.NewSidebarFlag) && NavigationService.MediaBar.Sidebars.OfType<TSidebar>().LastOrDefault() is { } existing)
        {
            await existing.Reload(records, showAll, false);
            return;
        }

        var command = GetSidebarCommand();

        var parameter = new ShowMediaSidebarViewCommandParameter
        {
            Settings = ViewModelContext.Settings.Clone(true),
            Records = records,
            ShowAllRecords = showAll,
        };

        await command.Execute(parameter);
    }

    /// <summary>Gets the records to display in the sidebar view.</summary>
    protected virtual IReadOnlyArray<ICaseRecord> GetRecordsForSidebar(MediaSidebarOptions options)
    {
        if (options.HasFlag(MediaSidebarOptions.SelectedRecordFlag))
        {
            var treeRecords = TreeItems.SelectedDescendants;
            // Climbs until every item, or its attachment, is a TRoot. Each step keeps only the
            // first item's parent, so a child of a TRoot node resolves to that node. A null parent
            // empties the set and ends the loop.
            while (treeRecords.Count > 0 && !treeRecords.All(s => s.Item.GetAttachmentOrSelf(false) is TRoot))
            {
                treeRecords = treeRecords[0].Parent.AsReadOnlyArrayOfWhereNotNull();
            }

            if (treeRecords.FirstOrDefault()?.Item is { } item)
            {
                return item.AsReadOnlyArrayOf<ICaseRecord>();
            }
        }

        // Reached without the flag, with no selection, or when no TRoot ancestor is found.
        return TreeItems.ReadOnly.SelectToReadOnlyWhereNotNull(static i => i.Item);
    }

    #endregion
}
