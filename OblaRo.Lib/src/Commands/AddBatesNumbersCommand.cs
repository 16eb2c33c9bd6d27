/*
 * Adds Bates numbers to the selected case records after the user confirms a dialog. L1 media
 * children are preloaded, and each selected record is turned into a candidate: notebooks that have
 * children, L2 media, or the children of L1 media. Those candidates go to the dialog view model.
 * The dialog's choices decide whether assignments run consecutively across every L2 media
 * reachable from the candidates, or start at the first L2 media and extend through the numbering
 * service. Conflicting numbers can raise a confirmation prompt before the service writes the
 * assignments and the count is reported.
 */
using System.Collections.Generic;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

public interface IAddBatesNumbersCommand : ICommand<IRecordCommandParameter> { }

/// <summary>
/// Registered as a single instance, so all per-run state lives in locals of ExecuteOverride, not in
/// fields.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddBatesNumbersCommand))]
public class AddBatesNumbersCommand : RecordCommandBase<IRecordCommandParameter>, IAddBatesNumbersCommand
{
    /// <summary>
    /// Invoked on every execution to obtain the view model that backs the Bates dialog.
    /// </summary>
    private readonly Func<IAddBatesNumbersViewModel> _addBatesModelFactory;
    private IBatesNumberingService BatesService { get; }

    public AddBatesNumbersCommand(Func<IAddBatesNumbersViewModel> addBatesModelFactory, IBatesNumberingService batesService, ICommandContext commandContext) : base(commandContext)
    {
        BatesService = batesService;
        DisplayName = "Add Bates Numbers";
        _addBatesModelFactory = addBatesModelFactory;
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        var records = GetRecords<ICaseRecord>(parameter);
        var recordsToBates = new List<ICaseRecord>();

        // Children must be loaded before the switch below reads m.Children. The read session is
        // disposed before any dialog opens.
        using (var repo = await caseContext.Repository.OpenRead())
        {
            // preload any L1 children for the selected L1 media being batesd
            var l1s = records.ToReadOnlyWhereOfType<IL1Media>();
            await repo.LoadChildren(l1s, status.CancellationToken);
        }

        // Case order matters: a Notebook is kept only if it has children, an L2 media is kept as
        // itself, and an L1 media is replaced by its children. Records of any other type are
        // dropped.
        foreach (var record in records)
            switch (record)
            {
                // include L2s of notebooks/L1 Media if any children to batesStart with
                case Notebook n when n.HasChildren:
                    recordsToBates.Add(n);
                    break;
                case IL2Media:
                    recordsToBates.Add(record);
                    break;
                case IL1Media m:
                    recordsToBates.AddRange(m.Children.Cast<ICaseRecord>());
                    break;
            }

        var vm = _addBatesModelFactory.Invoke();
        vm.Records = recordsToBates.ToReadOnly();

        if (await vm.ShowDialog() != DialogResult.Yes)
            return CommandResult.Cancelled;

        // Stays empty if the first-record branch finds no L2 media, which leads to the
        // cancellation further down.
        var assignments = ReadOnlyArray<BatesNumberAssignment>.Empty;
        var skipExisting = vm.SkipExistingBatesNumbers;
        var startingBates = vm.FirstBatesNumber;

        // create the assignments
        if (vm.AssignTo == AssignBatesNumbersTo.SelectedRecords)
        {
            // The order of allL2 follows recordsToBates, with each notebook's media expanded in
            // place, and that order sets the consecutive numbering.
            var allL2 = new List<IL2Media>();
            foreach (var record in recordsToBates)
                switch (record)
                {
                    case IL2Media m:
                        allL2.Add(m);
                        break;
                    case Notebook n:
                        // Each notebook is resolved to its L2 media through a repository read,
                        // because its descendants may not be loaded yet.
                        await caseContext.Repository.Read(r => FindL2Media(n, r, allL2));
                        break;
                }

            assignments = BatesService.GetConsecutiveAssignments(allL2.ToReadOnly(), startingBates, skipExisting);
        }
        else
        {
            // first record
            var firstMedia = recordsToBates.OfType<IL2Media>().FirstOrDefault();
            if (firstMedia is not null)
            {
                var first = new BatesNumberAssignment(firstMedia, startingBates);
                BatesService.Increment(startingBates);
                // This flag is passed as-is and negated. FirstRecordAndAllAfter gives (false,
                // true), and any other non-selected mode gives (true, false).
                var updateAllAfter = vm.AssignTo == AssignBatesNumbersTo.FirstRecordAndAllAfter;

                // all after
                assignments = await BatesService.GetSubsequentAssignments(ReadOnlyArray.AsReadOnlyArrayOf(first), !updateAllAfter, updateAllAfter, skipExisting, status);
                // firstMedia + all after
                assignments = assignments.Prepend(first).ToReadOnly();
            }
        }

        // Covers both an empty consecutive result and the case where no seed media was found.
        if (assignments.Count == 0)
            return CommandResult.Cancelled;

        // warn about dups
        if (vm.WarnIfConflicts)
        {
            var conflicts = await BatesService.GetConflictingAssignments(assignments, status);
            if (conflicts.Count > 0)
            {
                var dialog = CommandContext.NavigationService.CreateMessageDialog();
                // Conflicting numbers are shown once each, ignoring case, so "ABC001" and "abc001"
                // appear as one entry.
                var dupNumbers = conflicts.Select(c => c.BatesNumber).Distinct(StringComparer.OrdinalIgnoreCase).ToReadOnly();
                BatesService.PrepareConflictDialog(dialog, dupNumbers);

                if (await dialog.ShowDialog() != DialogResult.Yes)
                    return CommandResult.Cancelled;
            }
        }

        // update
        status.Message = "Assigning Bates Numbers...";
        await BatesService.Assign(assignments, status);

        // Humanizer pluralizes and formats the count: 1 gives "1 item", and 1200 gives "1,200
        // items" in an English culture.
        CommandContext.Messenger.Notify($"Updated {"item".ToQuantity(assignments.Count, "N0")}.");
        return CommandResult.Completed;
    }

    // Get L2s of notebooks/L1 media for getting removal candidates (for removing IDs when assigning by consecutive bates numbers)
    static async Task FindL2Media(Notebook n, IRepositoryReadContext repo, List<IL2Media> media)
    {
        // A notebook without children contributes nothing, and the recursion stops here.
        if (!n.HasChildren)
            return;

        // only need immediate children b/c just get their children
        var children = await n.GetChildren(repo);
        // Each child is resolved to its attachment or itself. L2 media are added directly, L1
        // media add their children, and nested notebooks recurse, so media are gathered
        // depth-first in child order.
        foreach (Notebook child in children)
        {
            var attachOrSelf = child.GetAttachmentOrSelf();
            switch (attachOrSelf)
            {
                case IL2Media l2:
                    media.Add(l2);
                    break;
                case IL1Media l1:
                    media.AddRange(await l1.GetChildren(repo));
                    break;
                case Notebook n2:
                    await FindL2Media(n2, repo, media);
                    break;
            }
        }
    }
}
