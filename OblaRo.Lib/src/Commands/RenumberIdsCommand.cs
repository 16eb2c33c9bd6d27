/*
 * Renumbers the BarcodeId of the children of the selected parent records, in DisplayOrder, and
 * writes the changed children back in one repository update. It first loads any children not yet
 * loaded, which fills the first half of the progress bar. It then takes a starting number from the
 * parameter or from a numeric prompt. Finally it walks each parent for the second half of the bar.
 * Only children whose number really changes are collected, so the final write covers just those
 * records.
 */
using OblaRo.Threading;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IRenumberIdsCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRenumberIdsCommand))]
public class RenumberIdsCommand : RecordCommandBase<IRecordCommandParameter>, IRenumberIdsCommand
{
    /**************************************************************************/
    public RenumberIdsCommand(
        Func<INumericPromptDialogViewModel> numericPromptModelFactory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Renumber IDs";
        _numericPromptModelFactory = numericPromptModelFactory;
        IsLongRunning = true;
    }

    /**************************************************************************/
    protected override bool CanExecuteOverride(
        IRecordCommandParameter? param,
        ICaseContext caseContext)
    {
        // Enabled only when every selected record is a media parent with children.
        return GetRecords(param, true, true)
            .All(r => r is IParentMediaRecord { HasChildren: true });
    }
    
    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        IRecordCommandParameter? param,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        try
        {
            var parents = GetRecords<IParentRecord>(param, true, true)
            .Where(p => p.HasChildren)
            .ToList();

            status.Message = "Renumbering IDs...";

            // first load children in background
            var progressIncrement = 1f / parents.Count / 2;

            foreach (var parent in parents.Where(p => !p.HasLoadedChildren))
            {
                await parent.LoadChildren(caseContext.Repository);
                status.PercentComplete += progressIncrement;
            }

            var updated = new List<IRecord>();

            // Parents that were already loaded added nothing above, so the bar is set to exactly
            // halfway before renumbering starts.
            status.PercentComplete = progressIncrement * parents.Count;
            // Without a renumber parameter, numbering starts at 1 and no prompt is shown.
            var nextId = 1;

            if (param is IRenumberIdsCommandParameter p)
            {
                if (p.StartingId == null)
                {
                    var vm = _numericPromptModelFactory();

                    vm.NumericValue = 1m;
                    vm.DisplayName  = "Renumber IDs";
                    vm.Prompt       = "Please enter the starting ID for renumbering:";
                    vm.Minimum      = 1m;
                    vm.Maximum      = 999999999m;

                    if (await vm.ShowDialog() != DialogResult.Yes)
                        return CommandResult.Cancelled;

                    // The dialog range of 1 to 999999999 fits in an int, and the cast drops any
                    // fraction.
                    nextId = (int)vm.NumericValue;
                }
                else
                {
                    nextId = p.StartingId.Value;
                }
            }

            foreach (var parent in parents)
            {
                status.PercentComplete += progressIncrement;            
                status.Message = $"Renumbering IDs for {(parent as IMediaRecord)?.Barcode}...";

                // The counter restarts at the same starting value for each parent, so with a start
                // of 1 every parent's children become 1, 2, 3 and so on.
                var nextParentId = nextId;

                var children = parent.Children.Cast<IChildMediaRecord>()
                    .OrderBy(c => c.DisplayOrder).ToList();

                foreach (var child in children)
                {
                    // Children that already hold the right number are left out of the update list.
                    if (child.BarcodeId != nextParentId)
                    {
                        child.BarcodeId = nextParentId;
                        updated.Add(child);
                    }

                    nextParentId++;
                }
            }

            status.Message = "Saving changes...";
            await caseContext.Repository.Write(w => w.Update(ReadOnlyArray.ToReadOnly(updated)));

            CommandContext.Messenger.Notify($"Renumber IDs complete.");
        }
        catch (Exception)
        {
            // A failure while loading, casting the children or writing is reported to the user and
            // then rethrown to the caller.
            CommandContext.Messenger.Notify(
                $"Failed to renumber all IDs.");

            throw;
        }

        return CommandResult.Completed;
    }

    private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;
}
