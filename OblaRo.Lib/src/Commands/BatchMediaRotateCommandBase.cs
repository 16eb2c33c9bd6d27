/*
 * Rotates the pages found among the selected records and saves the new angle. ExecuteOverride
 * clears the media provider cache, then the base class gathers the L2 media (children of selected
 * L1s, selected L2s and annotation parents) and passes them to Update. Update keeps only Page
 * records, asks for confirmation when any record already has children, and gets each new angle
 * from the subclass's GetRotation. It applies that angle to the page attributes and to every media
 * brush drawn for the page, then writes all pages in one repository call.
 */
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Threading;
using OblaRo.Data;
using OblaRo.Diagnostics;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.Commands;

public abstract class BatchMediaRotateCommandBase<T> : BatchMediaCommandBase<T>
	where T : class, IRecordCommandParameter
{
	public BatchMediaRotateCommandBase(IMediaProvider mediaProvider, ICommandContext commandContext)
		: base(commandContext)
	{
		MediaProvider = mediaProvider;
		IsLongRunning = true;
	}

	protected override bool CanExecuteOverride(T param, ICaseContext caseContext)
	{
		if (!base.CanExecuteOverride(param, caseContext))
			return false;

		// The base check already requires at least one record, and any record that is not a
		// Document, Page or annotation disables the command.
		return GetRecords(param, true, true).All(r => r is Document or Page or IAnnotationRecord);
	}

	protected override Task<CommandResult> ExecuteOverride(T param, ICaseContext caseContext, IExecutionStatus status)
	{
		// Clearing runs before the base gathers records, so the provider's cache is emptied before
		// any page is rotated.
		MediaProvider.ClearCache();

		return base.ExecuteOverride(param, caseContext, status);
	}

	protected override async Task Update(IReadOnlyArray<IL2MediaWithFile> records, T param, ICaseContext caseContext, IExecutionStatus status)
	{
		var pages = records.ToReadOnlyWhereOfType<Page>();

		// Records that are not Page are skipped; with no pages, nothing is written.
		if (pages.Count == 0)
		{
			CommandContext.Messenger.Notify("Nothing to " + OperationVerb.ToLower() + ".");
			return;
		}

		if (records.Any(static r => r.ChildCount > 0))
		{
			var plural = records.Count > 1;
			var confirmConfig = MessageBox.QuestionWithCancel(
				(plural ? "Some pages have" : "This page has") + " already been treated." + Str.Nl2 +
				"Do you want to continue rotating?", DisplayName,
				string.Concat("Yes, Continue"),
				string.Concat("No, Cancel"),
				MessageBoxButtonOrder.CancelNoYes);

			var confirmResult = await CommandContext.NavigationService.ShowMessageDialog(confirmConfig);
			if (confirmResult != DialogResult.Yes)
			{
				CommandContext.Messenger.Notify("Canceled " + OperationVerb.ToLower() + ".");
				return;
			}
		}

		// The count comes from all records passed in, not only pages; for example 3 records give
		// "Rotate 3 Pages".
		status.Title = OperationVerb + " " + "Page".ToQuantity(records.Count);

		var perf = PerformanceTimer.StartNew(null, 1000);
		// Stays null until the first GetMediaBrushes call fills it through ref, so the drawings
		// are gathered once and reused for every page.
		IReadOnlyArray<MediaDrawing>? media = null;
		var index = 0;
		foreach (var p in pages)
		{
			status.ThrowIfCancellationRequested();

			status.Message = OperationVerb + " " + p.Barcode;

			perf.MarkAccumulated("begin");

			var attr = p.GetAttributes();
			// The subclass gets the current clockwise degrees, and its result replaces them before
			// the repository write at the end.
			attr.RotationDegrees = await GetRotation(attr.RotationDegrees, p, param, status);

			perf.MarkAccumulated("gotrot");

			// do this for every media brush on the page images
			foreach (var fill in GetMediaBrushes(p, ref media))
			{
				fill.Rotation = attr.RotationDegrees;
			}

			perf.MarkAccumulated("assrot");

			// For example, after the 2nd of 4 pages this reports 2 of 4.
			status.SetPercentComplete(++index, pages.Count);

			perf.MarkAccumulated("end");
		}

		var nm = CommandContext.Messenger.Notify("Saving changes...", 0);
		status.Message = "Saving changes...";
		await caseContext.Repository.Write(w => w.Update(pages));
		nm.Expire();
	}

	/// <summary>
	/// Gets the media brushes that are currently drawn for the specified record.
	/// </summary>
	private IReadOnlyArray<MediaBrush> GetMediaBrushes(IL2Media record, ref IReadOnlyArray<MediaDrawing>? media)
	{
		if (media == null)
		{
			// Viewer drawings always count; presentation drawings are added while presenting, and
			// Distinct drops drawings found in both.
			media = CommandContext.NavigationService.Presentation.ViewerContent.DescendantMediaDrawings;
			if (CommandContext.NavigationService.Presentation.IsPresenting)
			{
				var presentationMedia = CommandContext.NavigationService.Presentation.PresentationContent.DescendantMediaDrawings;
				media = media.Concat(presentationMedia).Distinct().ToReadOnly();
			}
		}

		// Keeps drawings whose media source record is equivalent to the page, and only fills that
		// are MediaBrush.
		return media
			.Where(m => m.RecordSet.MediaSourceRecord?.IsEquivalent(record) == true)
			.Select(m => (m.GetFill() as MediaBrush))
			.WhereNotNull()
			.ToReadOnly();
	}

	protected override string OperationVerb => "Rotate";

	protected IMediaProvider MediaProvider { get; }

	/// <summary>
	/// Returns the new clockwise angle for the page, given its current angle.
	/// </summary>
	protected abstract Task<float> GetRotation(float currentDegreesClockwise, IL2MediaWithFile media, T param, IExecutionStatus status);
}
