/*
 * Makes one selected notebook the target notebook and clears that flag on every notebook that
 * currently holds it. Availability requires exactly one selected notebook that is neither media
 * nor native. Execution reads the flagged notebooks from the case repository, clears their flag,
 * sets it on the chosen notebook, and writes them all back in a single update.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Properties;
using OblaRo.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISetTargetNotebookCommand : ICommand<IRecordCommandParameter> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISetTargetNotebookCommand))]
	public class SetTargetNotebookCommand : RecordCommandBase, ISetTargetNotebookCommand
	{
		public SetTargetNotebookCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = Resources.MediaBar_SetLiveNotebook;
			this.Category = CommandCategory.Presentation;
			this.InvalidatesWhen.RecordSelectionChanged = true;
		}

		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		{
			IReadOnlyArray<Notebook> records = this.GetRecords<Notebook>(param, true, true);
			// No selection, or two or more notebooks, disables the command.
			return records.Count == 1 && records[0].IsMedia == false && records[0].IsNative == false;
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			// Get the selected notebook
			IReadOnlyArray<Notebook> records = this.GetRecords<Notebook>(param, true, true);
			// Anything other than exactly one notebook cancels before the repository is read or
			// written.
			if (records.Count != 1) {
				return CommandResult.Cancelled;
			}

			Notebook targetNotebook = records[0];

			// Get all of the targeted records (should *always* only be one) and de-target them if needed
			var filter = new HasFlagFilter(NotebookFlags.IsTargetNotebook);
			var range = new RecordRange(filter);
			var notebooks = await caseContext.Repository.Read(
				r => r.Select<Notebook>(range)
			);

			// If the chosen notebook already held the flag, its repository copy is cleared here
			// too, but it is filtered out of the update below.
			foreach (var notebook in notebooks) {
				notebook.IsTargetNotebook = false;
			}

			// Set the target notebook
			targetNotebook.IsTargetNotebook = true;

			// Update the updated records in the database
			var update = new List<Notebook>();
			// Excluding the target by AutoId keeps its separately read, now unflagged copy out of
			// the update, so only the flagged instance is written.
			update.AddRange(notebooks.Where(l => l.AutoId != targetNotebook.AutoId));
			update.Add(targetNotebook);

			// All cleared notebooks and the new target are written in one repository write.
			await caseContext.Repository.Write(w => w.Update(update.AsReadOnlyArray()));

			return CommandResult.Completed;
		}
	}
}
