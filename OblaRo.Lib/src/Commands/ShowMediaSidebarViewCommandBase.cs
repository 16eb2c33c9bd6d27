/*
 * Opens a media sidebar docked at the bottom and fills it with TRootRecord records. The records
 * are either those passed in the parameter or every record matched by the current case's default
 * filter. CanExecuteOverride rejects a parameter that asks for specific records but carries none.
 * ExecuteOverride then reads the records, builds the sidebar from the parameter's settings, and
 * shows it with AutoLoad off. It reloads the sidebar explicitly with the records and finally posts
 * a status message naming it.
 */
using OblaRo.Data;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Commands;

public class ShowMediaSidebarViewCommandBase<TRootRecord> : Command<IShowMediaSidebarViewCommandParameter>
    where TRootRecord : class, IParentRecord
{

    private readonly Func<MediaTreeSettings, IMediaSidebarViewModel> _sidebarFactory;
    public ShowMediaSidebarViewCommandBase(Func<MediaTreeSettings, IMediaSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(commandContext)
    {
        _sidebarFactory = sidebarFactory;
        DisplayName = "Show Sidebar";
    }

    protected override bool CanExecuteOverride(IShowMediaSidebarViewCommandParameter? param)
    {
        if (param is IShowMediaSidebarViewCommandParameter parameter &&
            !parameter.ShowAllRecords && (parameter.Records is null || parameter.Records.Count == 0))
            return false;
        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IShowMediaSidebarViewCommandParameter? parameter, IExecutionStatus status)
    {
        IReadOnlyArray<ICaseRecord> records = await GetRecordsOverride(parameter, false, false);
        MediaTreeSettings? settings = parameter?.Settings;
        IMediaSidebarViewModel sidebar = _sidebarFactory(settings!);
        // A null parameter is treated as a request for all records.
        bool showAll = parameter?.ShowAllRecords ?? true;

        // AutoLoad is cleared before Show, and the Reload call after Show supplies the records
        // read above.
        sidebar.AutoLoad = false;
        await CommandContext.NavigationService.Show(sidebar, DockPosition.DockedBottom);

        await sidebar.Reload(records, showAll, false);

        CommandContext.Messenger.Notify("Opened " + sidebar.DisplayName + ".");
        return CommandResult.Completed;
    }

    protected async Task<IReadOnlyArray<ICaseRecord>> GetRecordsOverride(
        object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection)
    {
        // The full-source path is taken when the parameter is missing or of another type, or when
        // ShowAllRecords is true with a null or empty list. For example, a null parameter takes
        // this path, and so does ShowAllRecords=true with zero records. If the case cannot be
        // held, the result is an empty array.
        if (parameter is not IShowMediaSidebarViewCommandParameter p || (p.ShowAllRecords && (p.Records is null || p.Records.Count == 0)))
        {
            if (CommandContext.Case.TryHold(out ICaseContext caseContext))
            {
                using (caseContext)
                {
                    IRecordSource<TRootRecord> source = caseContext.Repository.GetSource<TRootRecord>();
                    return await caseContext.Repository.Read(async r =>
                        await r.Select<TRootRecord>(new RecordRange(source.GetDefaultFilter(false))));
                }
            }
            else
                return ReadOnlyArray<ICaseRecord>.Empty;
        }
        return GetRecords<TRootRecord>(parameter!, getAttachmentsIfPossible, fallbackToMediaBarSelection);
    }

}
