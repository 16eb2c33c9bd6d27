/*
 * Edits case records through a dialog and saves the result. CanExecuteOverride and ExecuteOverride
 * both collect the selected records. One record goes to the single-record dialog, and several go
 * to the batch dialog for one data field, which is Name unless the parameter names another. After
 * a confirmed dialog, non-phantom records are saved in one read-write repository context, together
 * with the clips of audiovisual records and the transcripts of depositions. Then a shown timeline
 * scene is redrawn, and each deposition's transcript file data is rewritten from its updated
 * transcript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands;

public interface IEditRecordsCommand : ICommand<IEditRecordsCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IEditRecordsCommand) })]
public class EditRecordsCommand : RecordCommandBase<IEditRecordsCommandParameter>, IEditRecordsCommand
{
	private readonly Func<ICaseContext, IEditRecordViewModel> _editSingleFactory;
	private readonly Func<ICaseContext, IBatchEditViewModel> _editMultipleFactory;

	public EditRecordsCommand(
		        Func<ICaseContext, IBatchEditViewModel> editMultipleFactory,
		        Func<ICaseContext, IEditRecordViewModel> editSingleFactory,
		        ITranscriptToolkit transcriptToolkit,
		        ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName        = "Rename";
		TranscriptToolkit  = transcriptToolkit;
		_editSingleFactory = editSingleFactory;
		_editMultipleFactory = editMultipleFactory;
	}

	protected override bool CanExecuteOverride(IEditRecordsCommandParameter parameter, ICaseContext caseContext)
	{
		var records = GetRecords<ICaseRecord>(parameter, false, true);
		if (records.Count == 0) return false;
		// A single record only has to pass CanEdit; the field rules apply to bulk edits only.
		if (records.Count == 1) return CanEdit(records[0]);

		// With no parameter the field is Name. The field is looked up in the first record's data
		// fields only.
		var commandFieldString = parameter?.Field.ToString() ?? EditRecordCommandField.Name.ToString();
		var commandField       = records[0].DataFields.Find(commandFieldString);
		if (!CanBulkEdit(records, commandField)) return false;

		return true;
	}

	protected override async Task<CommandResult> ExecuteOverride(IEditRecordsCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
	{
		var records = GetRecords<ICaseRecord>(parameter, false, true);
		if (records.Count == 0) return CommandResult.Cancelled;

		if (records.Count == 1)
		{
			var record = records[0];
			// Any record other than a TimelineScene is replaced by the result of
			// GetAttachmentOrSelf(true). Because records is reassigned, the dialog and the save
			// below both work on that replacement.
			if (record is not TimelineScene) records = records.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnly();
			record = records[0];

			var shouldProceed = await EditRecord(record, parameter?.Prompt, parameter?.Title, caseContext);
			if (!shouldProceed) return CommandResult.Cancelled;
		}
		else
		{
			// The batch is fetched again with a different first argument, and the field is
			// resolved again from the first record of this new set.
			records = GetRecords<ICaseRecord>(parameter, true, true);
			var commandFieldString = parameter?.Field.ToString() ?? EditRecordCommandField.Name.ToString();
			var commandField = records[0].DataFields.Find(commandFieldString);
			// Only a field that provides a string value can be batch-edited; any other field
			// cancels the command.
			if (commandField is IValueProvider<string> assignableField)
			{
				var shouldProceed = await EditRecords(records, assignableField, caseContext);
				if (!shouldProceed) return CommandResult.Cancelled;
			}
			else return CommandResult.Cancelled;
		}

		// Phantom records are not saved, but they still count for the message and the scene
		// refresh below.
		var editableRecords = records.Where(r => !r.IsPhantom).ToReadOnly();
		if (editableRecords.Count > 0)
		{
			// All updates share this context until CommitChanges, so they are committed together.
			using (var context = await caseContext.Repository.OpenReadWrite())
			{
				await context.Update(editableRecords);

				// Audiovisual records are loaded two levels deep. Segments are loaded first, then
				// their children, whose clips get default names, and those children are saved as
				// timeline scenes.
				foreach (var iar in editableRecords.OfType<IAudiovisualRecord>())
				{
					var timelineScenes = new List<IRecord>();

					await iar.LoadChildren(context);

					// Cast throws InvalidCastException if a child is not an ISegmentRecord.
					foreach (var sr in iar.Children.Cast<ISegmentRecord>())
					{
						await sr.LoadChildren(context);

						foreach (var cr in sr.Children.Cast<IClipRecord>()) cr.SetDefaultName();

						timelineScenes.AddRange(sr.Children.ReadOnly);
					}

					await context.Update(timelineScenes.AsReadOnlyArray());
				}

				var transcripts = editableRecords.OfType<Deposition>()
												 .Select(d => d.Transcript).WhereNotNull().ToReadOnly();
				await context.Update(transcripts);
				await context.CommitChanges();

				// For example, one record gives "Updated " plus its label, and three records give
				// "Updated 3 items" through Humanizer's ToQuantity.
				var message = $"Updated {(records.Count == 1 ? records[0].GetLabel() : "item".ToQuantity(records.Count))}";

				CommandContext.Messenger.Notify(message);
			}
		}


		if (records.Count == 1 && records[0] is TimelineScene scriptScene)
		{
			var viewerVM   = CommandContext.NavigationService.Presentation.Viewer;
			// A canvas is refreshed only if its current scene is equivalent to the edited one; `is
			// true` treats a missing CurrentScene as no match.
			if (viewerVM.ActiveCanvas is IScriptCanvas activeCanvas && activeCanvas.CurrentScene?.Record.IsEquivalent(scriptScene) is true)
			{
				activeCanvas.InvalidateScenes();
				await viewerVM.Content.ShowMedia(scriptScene, false);
			}

			var presentation = CommandContext.NavigationService.Presentation.PresentationContent;
			// The presentation canvas is skipped when it is the same canvas as the viewer's, so
			// that canvas is not refreshed twice.
			if (presentation.ActiveCanvas is IScriptCanvas presentationCanvas && presentationCanvas != viewerVM.ActiveCanvas && presentationCanvas.CurrentScene?.Record.IsEquivalent(scriptScene) is true)
			{
				presentationCanvas.InvalidateScenes();
				await presentation.ShowMedia(scriptScene, false);
			}
		}

		// The transcript files are written after the commit. Each deposition's failure is logged
		// and not rethrown, so the remaining depositions are still processed and the command still
		// completes.
		foreach (var depo in editableRecords.OfType<Deposition>())
		{
			try
			{
				if (TranscriptToolkit.TryLoadTranscriptDto(depo, out var dto))
				{
					var isSingle = dto.Depositions?.Length == 1;
					// Throws when the transcript data does not hold exactly one deposition,
					// including when there are none; the catch below logs it.
					Guard.IsTrue(isSingle);

					var depoDto = dto.Depositions[0];
					depoDto.Date                = depo.Transcript.Date.ToTranscriptDateString();
					depoDto.Time                = depo.Transcript.Date.ToTranscriptTimeString();
					var names                   = TranscriptToolkit.SplitToFirstLastName(depo.Transcript.Deponent);
					depoDto.DepoFirstName       = names[0];
					depoDto.DepoLastName        = names[1];
					depoDto.MediaId             = depo.Id;
					depoDto.IsNonDepoTranscript = (depo.Attributes?.IsNonDepoTranscript).ToYesNo();

					TranscriptToolkit.SaveTranscriptDto(dto, depo.Transcript);
				}
			}
			catch (Exception e)
			{
				Log.Handle(e, LogAspect.Record_Update);
			}
		}

		return CommandResult.Completed;
	}

	// Returns true only when the dialog is answered Yes. The title replaces the dialog's display
	// name only when it is not blank.
	private async Task<bool> EditRecord(ICaseRecord record, string? prompt, string? title, ICaseContext caseContext)
	{
		var viewModel = _editSingleFactory(caseContext);
		viewModel.Record   = record;
		viewModel.Prompt = prompt;
		if (!string.IsNullOrWhiteSpace(title)) viewModel.DisplayName = title;

		var result = await viewModel.ShowDialog();
		if (result != DialogResult.Yes) return false;

		return true;
	}

	private async Task<bool> EditRecords(IReadOnlyArray<ICaseRecord> records, IValueProvider<string> field, ICaseContext caseContext)
	{
		var viewModel = _editMultipleFactory(caseContext);
		viewModel.Items = records;
		viewModel.Field = field;

		var result = await viewModel.ShowDialog();
		if (result != DialogResult.Yes) return false;

		return true;
	}

	// TimelineScene is matched first, so it is editable even if it would also match a later case.
	// A native notebook is not editable. A media notebook defers to its attachment, and any other
	// record is editable.
	private static bool CanEdit(ICaseRecord? record)
	{
		if (record is null) return false;
		switch (record)
		{
			case TimelineScene:
				return true;
			case ISceneRecord or Link:
			case Notebook { IsNative: true }:
				return false;
			case Notebook { IsMedia: true } notebook:
				return CanEdit(notebook.Attachment);
		}

		return true;
	}

	// A bulk edit needs every record to be editable and none of them to be, or to have as
	// attachment, a Deposition. Field names are compared case-insensitively: Id needs all
	// IL1Media, Name rules out scenes, links and notebooks with attachments, and BatesNumber needs
	// all IL2Media. Any other field is refused.
	private static bool CanBulkEdit(IReadOnlyArray<ICaseRecord> records, DataField? field)
	{
		if ((records.Count == 0) || field == null) return false;
		if (records.Any(r => !CanEdit(r))) return false;

		if (records.Any(r => r.GetAttachmentOrSelf(false) is Deposition)) return false;

		if (field.Name.Equals(nameof(IL1Media.Id), StringComparison.OrdinalIgnoreCase))
		{
			// Checking the collection's type first skips the per-item check when it already
			// matches.
			return records is IReadOnlyArray<IL1Media> || records.All(r => r is IL1Media);
		}

		if (field.Name.Equals(nameof(ICaseRecord.Name), StringComparison.OrdinalIgnoreCase))
		{
			foreach (var record in records)
			{
				switch (record)
				{
					case ISceneRecord:
					case Link:
						return false;
					case Notebook { Attachment: not null }:
						return false;
				}
			}

			return true;
		}

		if (field.Name.Equals(nameof(IL2Media.BatesNumber), StringComparison.OrdinalIgnoreCase))
		{
			return records is IReadOnlyArray<IL2Media> || records.All(r => r is IL2Media);
		}

		return false;
	}

	private ITranscriptToolkit TranscriptToolkit { get; }
}

/// <summary>
/// Field values are matched to data fields by their ToString name. Only Name, ID and BatesNumber
/// pass CanBulkEdit.
/// </summary>
public enum EditRecordCommandField
{
	Name,
	FileName,
	ID,
	Exhibit,
	Any,
	All,
	BatesNumber
}
