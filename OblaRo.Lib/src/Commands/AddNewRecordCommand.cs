/*
 * Adds one new case record through an edit dialog. The parameter must hold exactly one
 * ICaseRecord. An L1 media record from a media source first gets the first available id, starting
 * from DefaultId or "1". After the user confirms, the record is attached to the optional parent,
 * and both are saved and committed in one read-write session. A show-in-media-bar message is then
 * sent without waiting for it.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

public interface IAddNewRecordCommand : ICommand<IAddNewRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddNewRecordCommand))]
public class AddNewRecordCommand : RecordCommandBase<IAddNewRecordCommandParameter>, IAddNewRecordCommand
{
    private readonly Func<ICaseContext, IEditRecordViewModel> _editModelFactory;

    public AddNewRecordCommand(Func<ICaseContext, IEditRecordViewModel> editModelFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add Record";
        _editModelFactory = editModelFactory;
    }

    protected override async Task<CommandResult> ExecuteOverride(IAddNewRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        if (parameter is null)
            return CommandResult.Cancelled;

        var records = parameter.Records;
        // A null list also cancels here, because null != 1 is true.
        if (records?.Count != 1)
            return CommandResult.Cancelled;

        if (records[0] is not ICaseRecord record)
            return CommandResult.Cancelled;

        var recordSource = caseContext.Repository.GetSource(record);

        if (record is IL1Media media && recordSource is IMediaRecordSource)
        {
            var defaultId = parameter?.DefaultId;
            if (string.IsNullOrWhiteSpace(defaultId))
                defaultId = "1";

            // The id is computed before the dialog opens, so the user sees it and can change it
            // there.
            media.Id = await caseContext.Repository.Read(r => BarcodeHelper.GetFirstAvailableId(defaultId, r));
        }

        var vm = _editModelFactory(caseContext);
        vm.Record = record;

        if (await vm.ShowDialog() != DialogResult.Yes)
            return CommandResult.Cancelled;

        var parent = parameter?.ParentRecord;
        // The child is added in memory before saving, so the parent's save below includes the new
        // record.
        parent?.Children.Add(record); // only rendered when on screen

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await repo.Save(record);
            if (parent is not null)
                await repo.Save(parent);
            // Both saves are committed together, and nothing persists if an exception occurs
            // before this point.
            await repo.CommitChanges();
        }

        var message = new ShowInMediaBarMessage(record);
        // The message is not awaited, and HandleFaulted deals with a failed send so the command
        // still completes.
        CommandContext.Messenger.SendAsync(message).HandleFaulted();

        CommandContext.Messenger.Notify($"Added \"{record.GetLabel()}\".");
        return CommandResult.Completed;
    }
}

public class AddNewRecordCommandParameter : RecordCommandParameter, IAddNewRecordCommandParameter
{
    /// <summary>
    /// A minimum and maximum of one match the single-record check in the command.
    /// </summary>
    public AddNewRecordCommandParameter()
    {
        MaxCount = 1;
        MinCount = 1;
    }

    public IParentRecord? ParentRecord { get; set; } // when adding L2 sticker can use to add as child
    public int InsertPosition { get; set; }
    public string? DefaultName { get; set; } // name when creating new record (set when adding attachment)
    public string? DefaultId { get; set; } // id when creating new record (set when adding attachment)
}
