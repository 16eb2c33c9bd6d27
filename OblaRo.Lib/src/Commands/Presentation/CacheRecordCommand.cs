using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ICacheRecordCommand : ICommand<IPresentationViewModel> { }

/// <summary>
/// Loads the media of the records selected in the media bar into the media provider's cache, so
/// that showing them later on the view model's canvas needs no loading.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICacheRecordCommand))]
public class CacheRecordCommand : PresentationViewModelCommandBase, ICacheRecordCommand
{
    public CacheRecordCommand(IMediaProvider mediaProvider, ICommandContext commandContext) : base(commandContext)
    {
        MediaProvider = mediaProvider;
        DisplayName = "Cache Record";
    }

    protected IMediaProvider MediaProvider { get; }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext,
        IExecutionStatus status)
    {
        var records = GetRecords<IMediaRecord>(null, false, true);
        if (records.Count == 0)
            return CommandResult.Cancelled;

        foreach (var record in records)
        {
            status.ThrowIfCancellationRequested();
            await MediaProvider.PrefetchMediaDrawings(record, PrefetchMode.Self, viewModel.PresentationContext);
        }

        return CommandResult.Completed;
    }
}
