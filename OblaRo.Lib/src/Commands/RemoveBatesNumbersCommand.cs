/*
 * Clears Bates numbers from the L2 media files reachable from the selection. Inside one read
 * context, it first flattens the selection into notebooks with children, L2 records, and the
 * loaded children of L1 records. It then expands those notebooks recursively with FindL2Media. The
 * collected L2 list goes to the Bates service in one call, and the reported count is the number of
 * selected records, not the number of L2 files.
 */
using OblaRo.Threading;
using OblaRo.Collections;
using Humanizer;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Commands;

public interface IRemoveBatesNumbersCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRemoveBatesNumbersCommand))]
public class RemoveBatesNumbersCommand : RecordCommandBase<IRecordCommandParameter>, IRemoveBatesNumbersCommand
{
  public RemoveBatesNumbersCommand(IBatesNumberingService batesService, ICommandContext commandContext) : base(commandContext)
  {
    this.BatesService = batesService;
    this.DisplayName = "Remove Bates Numbers";
  }

  private IBatesNumberingService BatesService { get; }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
  {
    // Even though this command can't run against anything other than L2
    // we're passing in true here so we can give feedback about selecting
    // devices or preferences instead of blank status text
    var records = GetRecords<ICaseRecord>(parameter, true, true);

    var recordsToBates = new List<ICaseRecord>();
    var allL2 = new List<IL2Media>();

    using (var repo = await caseContext.Repository.OpenRead(CancellationToken.None)) {
      foreach (var source in records) {
        switch (source) {
          // Empty notebooks, and any record type not matched here, contribute nothing.
          case Notebook notebook when notebook.HasChildren:
            recordsToBates.Add(notebook);
            break;
          case IL2Media:
            recordsToBates.Add(source);
            break;
          case IL1Media l1: {
              // Resolves records from this L1 through GetRecords and loads each one's children.
              // All children are queued, but the second pass keeps only L2 media and notebooks.
              var l1s = GetRecords<IL1Media>(l1, true, true);
              foreach (var l in l1s) {
                await l.LoadChildren(repo);
                recordsToBates.AddRange(l.Children.OfType<ICaseRecord>());
              }
              break;
            }
        }
      }


      foreach (var source in recordsToBates) {
        switch (source) {
          case IL2Media l2:
            allL2.Add(l2);
            break;
          case Notebook nb:
            await FindL2Media(nb, repo, allL2);
            break;
        }
      }
    }

    var l2Records = allL2.ToReadOnlyWhereOfType<IL2Media>();
    await this.BatesService.Clear(l2Records, status);

    // Humanizer's ToQuantity pluralises the noun, so 3 selected records give "Updated 3 items."
    this.CommandContext.Messenger.Notify($"Updated {"item".ToQuantity(records.Count)}.");
    return CommandResult.Completed;
  }

  /// <summary>
  /// Walks a notebook tree depth first and appends to media. Each child first passes through
  /// GetAttachmentOrSelf(false). L2 results are added directly, L1 results contribute their L2
  /// children, and nested notebooks recurse.
  /// </summary>
  private async Task FindL2Media(Notebook n, IRepositoryReadContext repo, List<IL2Media> media)
  {
    // DFS Recursion to build list of L2 media files
    if (n.HasChildren) {
      await n.LoadChildren(repo);
      foreach (var child in n.Children) {
        var record = child.GetAttachmentOrSelf(false);
        switch (record) {
          case IL2Media l2:
            media.Add(l2);
            break;
          case IL1Media l1M:
            await l1M.LoadChildren(repo);
            media.AddRange(l1M.Children.OfType<IL2Media>());
            break;
          case Notebook n2:
            await FindL2Media(n2, repo, media);
            break;
        }
      }
    }
  }
}
