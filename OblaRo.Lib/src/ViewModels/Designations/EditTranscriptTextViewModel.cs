/*
 * Backs a dialog that edits the text of a designation's transcript lines, or of a deposition's
 * whole transcript when no designation is set. When the view appears, LoadLines fills the
 * observable Lines list with line models. For a designation it also keeps OriginalLines, aligned
 * with Lines by index, so that saving can tell which texts changed. Each of the four shift
 * commands prompts for an amount and renumbers pages and lines through a page-to-line-count
 * dictionary, which ReassignPageLines and SimpleShiftPages rebuild from the lines; it then trims
 * and pads pages and recomputes which shifts are enabled. Find and replace keep SearchResults and
 * ActiveMatch in step with the MatchInfo of every line a match covers.
 */
using System.ComponentModel;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(
	ServiceInstanceScope.InstancePerDependency,
	typeof(IEditTranscriptTextViewModel)
)]
public class EditTranscriptTextViewModel :
	CaseScopedDialogViewModel,
	IEditTranscriptTextViewModel
{
	#region Constructor

	public EditTranscriptTextViewModel(
		ICaseContext caseContext,
		ITranscriptToolkit transcriptToolkit,
		IViewModelContext viewModelContext,
		Func<INumericPromptDialogViewModel> numericPromptModelFactory
	) : base(caseContext, viewModelContext) {
		TranscriptToolkit = transcriptToolkit;
		DisplayName = "Edit Transcript Text";
		YesOkCaption = "Save Changes";
		// The factory is called once per numeric prompt, so each shift dialog starts from a fresh
		// prompt whose value is set to 1.
		_numericPromptModelFactory = numericPromptModelFactory;
		SetViewSynchronizationEnabled(Lines);
	}

	#endregion //Constructor

	#region Public Methods

	/// <summary>
	/// Reloads a designation from its original lines, which drops both saved and unsaved edits and
	/// clears IsTextEdited. With no designation and lines already loaded, LoadLines only rechecks
	/// shiftability, so nothing is reverted.
	/// </summary>
	public void RevertText() {
		LoadLines(true);
	}

	/// <summary>
	/// Moves every line's number toward the start by a chosen count. Leading blank lines on the
	/// first page are used up first. Any remainder pulls lines from the second page onto page 1,
	/// or, when the first page is above 1, opens the page before it. Example with 25 lines a page,
	/// first page 5 and no leading blanks: a shift of 3 inserts 22 blanks that fill page 4 along
	/// with 3 real lines, so old 5:1 becomes 4:23.
	/// </summary>
	public async Task ShiftLineNumbersBackward() {
		var linesPerPage = Deposition.Transcript.LinesPerPage;
		var lines = Lines;
		var firstPageNumber = lines[0].Item.Page;
		var blankLines = CountStartingBlankLines(lines);
		var lineCounts = GetLineCountsByPage(lines);
		var firstPageLineCount = lineCounts[firstPageNumber];
		// On page 1 the limit is 99 (or fewer when there are fewer lines) minus the first page's
		// non-blank lines: 200 lines with 25 on page 1, 3 of them blank, give 99 - 22 = 77. Later
		// first pages allow up to one line less than a page.
		var maximum = firstPageNumber > 1
			? linesPerPage - 1
			: Math.Min(99, lines.Count) - (firstPageLineCount - blankLines);
		var originalShiftLinesBackwardBy = await ShowPageLineShiftPrompt("line", "backward", maximum);
		// Example: a shift of 5 with 3 leading blanks removes 3 blanks and moves 2 lines, while a
		// shift of 2 only removes 2 blanks.
		var removeStartingBlankLineCount = Math.Min(originalShiftLinesBackwardBy, blankLines);
		var moveLineCount = originalShiftLinesBackwardBy - removeStartingBlankLineCount;
		var isMovingLinesRequired = firstPageNumber == 1 && moveLineCount > 0;
		if (isMovingLinesRequired) {
			// A No answer throws OperationCanceledException before any line has been changed, so
			// Lines stays as it was.
			await ShowMoveToFirstPagePrompt("line", originalShiftLinesBackwardBy, moveLineCount);
		}
		// Removing the blanks and then renumbering with the old page counts pulls lines up from
		// later pages, so every remaining line's number moves back by the removed count.
		PurgeStartingBlankLines(lines, removeStartingBlankLineCount, linesPerPage, lineCounts);
		if (isMovingLinesRequired) {
			// Raising page 1's count makes ReassignPageLines put that many more of the following
			// lines on it, pulling them back from page 2 and every later page.
			lineCounts[firstPageNumber] += moveLineCount;
			ReassignPageLines(lines, 0, new PageLine(firstPageNumber, 1), linesPerPage, lineCounts);
		} else if (moveLineCount > 0) {
			Guard.IsBetween(2, int.MaxValue, firstPageNumber);
			var newStartPage = firstPageNumber - 1;
			// The prompt's maximum of one less than a page keeps this at least 1. The blanks plus
			// the first moveLineCount real lines then fill the new page exactly.
			var blankLinesRequiredAtStart = linesPerPage - moveLineCount;
			InsertStartingBlankLines(lines, blankLinesRequiredAtStart, lineCounts, linesPerPage);
			// Undoes the count that InsertStartingBlankLines added, so the original first page
			// keeps its old length once the new page has taken the first linesPerPage lines.
			lineCounts[firstPageNumber] = firstPageLineCount;
			lineCounts.Add(newStartPage, linesPerPage);
			ReassignPageLines(
				lines,
				0,
				new PageLine(newStartPage, 1),
				linesPerPage,
				lineCounts
			);
		}
		// Drops wholly blank pages at both ends and pads the last page back to a full page before
		// the commands are re-enabled or disabled.
		TrimAndPadPages(lines, lineCounts, linesPerPage);
		CheckShiftability();
	}

	/// <summary>
	/// Moves every line's number toward the end by inserting blank lines at the start of the first
	/// page. When that page holds more lines than a page should, the user may first let some of the
	/// extra lines flow to page 2, up to the shift count; this uses up that much of the shift.
	/// </summary>
	public async Task ShiftLineNumbersForward() {
		var linesPerPage = Deposition.Transcript.LinesPerPage;
		var lines = Lines;
		var firstPageNumber = lines[0].Item.Page;
		var lineCounts = GetLineCountsByPage(lines);
		var firstPageLineCount = lineCounts[firstPageNumber];
		var firstPageExtraLineCount = firstPageLineCount - linesPerPage;
		var maximum = linesPerPage - 1;
		var originalShiftLinesForwardBy = await ShowPageLineShiftPrompt("line", "forward", maximum);
		// Example with 25 lines a page: 28 lines on page 1 give 3 extra. A shift of 5 answered Yes
		// moves 3 lines over and leaves 2 to insert as blanks; answered No, it inserts all 5.
		if (firstPageExtraLineCount > 0) {
			var moveLineCount = Math.Min(firstPageExtraLineCount, originalShiftLinesForwardBy);
			var yesNoCancelResult = await ShowMoveToSecondPagePrompt(
				firstPageExtraLineCount,
				moveLineCount
			);
			if (yesNoCancelResult == DialogResult.Yes) {
				lineCounts[firstPageNumber] -= moveLineCount;
				originalShiftLinesForwardBy -= moveLineCount;
			}
		}
		// The first page's lines are numbered forward before blanks are cloned from the first of
		// them; ReassignPageLines below renumbers every line afterwards.
		var firstPageLines = lines.Take(lineCounts[firstPageNumber]).ToList();
		foreach (var line in firstPageLines) {
			line.SetPageLine(
				new PageLine(firstPageNumber, line.Item.Line + originalShiftLinesForwardBy)
			);
		}
		InsertStartingBlankLines(lines, originalShiftLinesForwardBy, lineCounts, linesPerPage);
		// Resetting the count to the first page's length after the insert keeps page 1 the same
		// size, so the inserted number of lines overflows onto page 2, and page 2's overflow onto
		// the next. Example: with 25 lines on page 1 and a shift of 2, page 1 holds 2 blanks and
		// 23 old lines, and old 1:24 becomes 2:1.
		lineCounts[firstPageNumber] = firstPageLines.Count;
		ReassignPageLines(
			lines,
			0,
			new PageLine(firstPageNumber, 1),
			linesPerPage,
			lineCounts
		);
		TrimAndPadPages(lines, lineCounts, linesPerPage);
		CheckShiftability();
	}

	/// <summary>
	/// Moves page numbers toward page 1 in three parts: renumbering down while the first page is
	/// above 1, dropping whole blank pages at the start, and merging the following pages into the
	/// first one. Example with 25 lines a page, first page 3 and no blank pages: a shift of 4
	/// renumbers by 2 and merges pages 4 and 5 into page 3. Page 3 then becomes page 1 with 75
	/// lines, and old page 6 becomes page 2.
	/// </summary>
	public async Task ShiftPageNumbersBackward() {
		var linesPerPage = Deposition.Transcript.LinesPerPage;
		var lines = Lines;
		var firstLine = lines[0];
		var lastLine = lines[^1];
		var lineCounts = GetLineCountsByPage(lines);
		var firstPageNumber = firstLine.Item.PageLine.Page;
		var lastPageNumber = lastLine.Item.PageLine.Page;
		var firstPageNumberOffsetFromOne = (firstPageNumber - 1);
		var firstPageLineCount = lineCounts[firstPageNumber];
		// Counts the whole pages after the first within the first 99 lines. With 200 lines, 25 on
		// the first page and 25 a page, this gives (99 - 25) / 25 = 2.
		var maximumDirectionalShift =
			(Math.Min(99, lines.Count) - firstPageLineCount) / linesPerPage;
		var maximumShiftablePageCount = firstPageNumberOffsetFromOne;
		// Only blank lines at the start of the first page are counted, so this is the number of
		// whole pages of blank lines that page holds.
		var maxRemoveFirstBlankPageCount = CountStartingBlankLines(lines) / linesPerPage;
		var maximum = maximumDirectionalShift + maximumShiftablePageCount +
			maxRemoveFirstBlankPageCount;
		var shiftPagesBackwardBy = await ShowPageLineShiftPrompt("page", "backward", maximum);
		var originalshiftPagesBackwardBy = shiftPagesBackwardBy;
		var shiftFirstPageBackwardBy = Math.Min(
			firstPageNumberOffsetFromOne,
			originalshiftPagesBackwardBy
		);
		// Whatever remains after renumbering and dropping blank pages has to be met by merging
		// pages into the first one.
		var movePageCount = originalshiftPagesBackwardBy -
			firstPageNumberOffsetFromOne - maxRemoveFirstBlankPageCount;
		if (movePageCount > 0) {
			var newFirstPageNumber = firstPageNumber + maxRemoveFirstBlankPageCount + 1;
			var lastMovedPageNumber = newFirstPageNumber + movePageCount - 1;
			var movedLineCount = 0;
			// Each merged page's count is added to the first page, and the counts of later pages
			// slide down by movePageCount; the last movePageCount pages are set to 0.
			for (var pageNumber = newFirstPageNumber;
				pageNumber <= lastPageNumber;
				pageNumber++)
			{
				if (pageNumber <= lastMovedPageNumber) {
					var lastLineCount = lineCounts[pageNumber];
					movedLineCount += lastLineCount;
					lineCounts[firstPageNumber] += lastLineCount;
				}
				lineCounts[pageNumber] = pageNumber + movePageCount <= lastPageNumber
					? lineCounts[pageNumber + movePageCount] : 0;
			}
			// Only the local counts have changed so far, so a No here leaves Lines untouched.
			await ShowMoveToFirstPagePrompt("page", originalshiftPagesBackwardBy, movedLineCount);
		}
		// Limits the blank pages removed to what the shift leaves after the first page has been
		// renumbered down to 1.
		maxRemoveFirstBlankPageCount = Math.Min(
			maxRemoveFirstBlankPageCount,
			originalshiftPagesBackwardBy - shiftFirstPageBackwardBy
		);
		if (maxRemoveFirstBlankPageCount > 0 || movePageCount > 0) {
			if (maxRemoveFirstBlankPageCount > 0) {
				// Removes whole blank pages from the front and slides the page counts down to
				// match, so the pages that follow keep their sizes when renumbered from the first
				// page.
				lines.RemoveRange(0, linesPerPage * maxRemoveFirstBlankPageCount);
				for (var pageNumber = firstPageNumber;
					pageNumber <= lastPageNumber;
					pageNumber++)
				{
					if (pageNumber > lastPageNumber - maxRemoveFirstBlankPageCount) {
						lineCounts[pageNumber] = 0;
					} else {
						lineCounts[pageNumber] =
							lineCounts[pageNumber + maxRemoveFirstBlankPageCount];
					}
				}
			}
			var firstPageLine = new PageLine(firstPageNumber, 1);
			ReassignPageLines(lines, 0, firstPageLine, linesPerPage, lineCounts);
		}
		// Runs after the reassignment, which numbers from the original first page and would
		// otherwise undo this offset.
		if (shiftFirstPageBackwardBy > 0) {
			SimpleShiftPages(lines, 0, -shiftFirstPageBackwardBy, lineCounts);
		}
		TrimAndPadPages(lines, lineCounts, linesPerPage);
		CheckShiftability();
	}

	/// <summary>
	/// Moves page numbers toward the end. When the first page holds at least one whole extra page
	/// of lines, the user may split those off into new pages placed right after it, using up that
	/// much of the shift. The rest of the shift renumbers every page. The maximum is a fixed
	/// 1000000 rather than one derived from the lines.
	/// </summary>
	public async Task ShiftPageNumbersForward() {
		var linesPerPage = Deposition.Transcript.LinesPerPage;
		var lines = Lines;
		var firstPageNumber = lines[0].Item.Page;
		var lineCounts = GetLineCountsByPage(lines);
		var firstPageLineCount = lineCounts[firstPageNumber];
		var firstPageExtraLineCount = firstPageLineCount - linesPerPage;
		// Example with 25 lines a page: 78 lines on the first page give 53 extra lines and 2 extra
		// pages.
		var extraPageCount = firstPageExtraLineCount / linesPerPage;
		var maximum = 1000000;
		var shiftPagesForwardBy = await ShowPageLineShiftPrompt("page", "forward", maximum);
		if (extraPageCount > 0) {
			var movePageCount = Math.Min(extraPageCount, shiftPagesForwardBy);
			var yesNoCancelResult = await ShowMoveToNewPagesPrompt(
				firstPageExtraLineCount,
				movePageCount
			);
			if (yesNoCancelResult == DialogResult.Yes) {
				var secondPage = lines.FirstOrDefault(l => l.Item.Page == firstPageNumber + 1);
				var secondPageIndex = secondPage == null ? -1 : lines.IndexOf(secondPage);
				// A transcript with no line on the page after the first cannot be split, so this
				// throws.
				if (secondPageIndex == -1) {
					throw new Exception("Unable to locate second transcript page.");
				}
				// All pages after the first are moved up by movePageCount to make room for the
				// pages split off the first one.
				SimpleShiftPages(lines, secondPageIndex, movePageCount, lineCounts);
				var firstPageLines = lines.TakeWhile(l => l.Item.Page == firstPageNumber).ToList();
				for (var i = firstPageNumber + movePageCount; i > firstPageNumber; i--) {
					var linesForPage = firstPageLines.Skip(Math.Max(0, firstPageLines.Count - linesPerPage));
					var line = 1;
					foreach (var l in linesForPage) {
						l.Item.Page = i;
						l.Item.Line = line++;
					}
					firstPageLines.RemoveRange(
						firstPageLines.Count - linesPerPage,
						linesPerPage
					);
				}
				shiftPagesForwardBy -= movePageCount;
			}
		}
		if (shiftPagesForwardBy > 0) {
			SimpleShiftPages(lines, 0, shiftPagesForwardBy, lineCounts);
		}
		TrimAndPadPages(lines, lineCounts, linesPerPage);
		CheckShiftability();
	}

	#endregion Public Methods

	#region Protected Methods

	/// <summary>
	/// Saves only lines whose text differs from the original at the same index. They are stored as
	/// trimmed copies marked as edited, keeping each line's current page and line. With no
	/// designation it returns without saving or calling the base handler.
	/// </summary>
	protected override async Task OnYesResult() {
		if (Designation == null) {
			return;
		}
		// Runs before the comparison, so anything it commits into Lines is included.
		await CommitPendingViewChanges();
		var editedLines = new List<TranscriptLine>();
		var origLines = OriginalLines ?? ReadOnlyArray<TranscriptLine>.Empty;
		var roLines = Lines.ReadOnly;
		// Lines and the originals are compared position by position, so both must hold the same
		// number of lines.
		Guard.IsTrue(origLines.Count == roLines.Count, "countsAreEqual");
		for (var i = 0; i < roLines.Count; i++) {
			var line = roLines[i].Item;
			var origLine = origLines[i];
			if (origLine.Text != line.Text) {
				editedLines.Add(new TranscriptLine() {
					PageLine = line.PageLine,
					Prefix = line.Prefix?.Trim() ?? string.Empty,
					Text = line.Text?.Trim() ?? string.Empty,
					IsEdited = true,
				});
			}
		}
		var desg = Designation;
		// The new list replaces any earlier one, so a line whose text has been restored to the
		// original is no longer stored as edited.
		desg.GetAttributes().EditedLines = editedLines;
		await CaseContext.Repository.Write(
			w => w.Save(desg)
		);
		await base.OnYesResult();
	}

	protected override void OnViewAppearing() {
		base.OnViewAppearing();
		LoadLines();
	}

	#endregion Protected Methods

	#region Private Methods

	/// <summary>
	/// With no designation, the deposition's whole transcript is loaded once and kept on later
	/// calls. With a designation, its edited lines are loaded, or its original lines when
	/// doNotIncludeEdits is set. IsTextEdited then reports whether any text differs from the
	/// original.
	/// </summary>
	private void LoadLines(bool doNotIncludeEdits = false) {
		var designation = Designation;
		var deposition = Deposition;
		if (deposition == null) {
			return;
		}
		if (!deposition.TryGetTranscriptLines(out var transcriptLines)) {
			return;
		}
		if (designation == null && deposition != null) {
			if (Lines.Count > 0) {
				CheckShiftability();
				return;
			}
			// Each line's position in the transcript becomes its model's line index.
			var translationLines = transcriptLines.Select(
				(l, i) => TranscriptToolkit.CreateLineModel(l.Clone(), deposition, i)
			).ToReadOnly();
			Lines.SetItems(translationLines);
			CheckShiftability();
			return;
		}
		if (designation == null) {
			return;
		}
		var origLines = designation.GetDesignationLines(true);
		var desgLines = designation.GetDesignationLines(false, out var indexRange);
		// An empty designation, or original and edited lists of different lengths, leaves the
		// dialog empty, since saving compares the two lists by index.
		if (origLines.Count == 0 || origLines.Count != desgLines.Count) {
			OriginalLines = ReadOnlyArray<TranscriptLine>.Empty;
			Lines.Clear();
			CheckShiftability();
			return;
		}
		if (doNotIncludeEdits) {
			IsTextEdited = false;
			desgLines = origLines;
		} else {
			var isEdited = false;
			for (var i = 0; i < origLines.Count; i++) {
				if (origLines[i].Text != desgLines[i].Text) {
					isEdited = true;
					break;
				}
			}
			IsTextEdited = isEdited;
		}
		// Indices start at the designation's first transcript index, so a model's LineIndex is its
		// position in the whole transcript rather than in this list; FindNext compares these
		// indices.
		var lineModels = desgLines.Select(
				(l, i) => TranscriptToolkit.CreateLineModel(
					l.Clone(), deposition, indexRange.Begin + i
				)
			)
			.ToReadOnly();
		lineModels[0].ForcePageNumber = true;
		Lines.SetItems(lineModels);
		CheckShiftability();
		// Set last, so the originals match the lines just shown.
		OriginalLines = origLines;
	}

	/// <summary>
	/// Asks whether to pull lines onto the end of page 1. Any answer other than Yes throws
	/// OperationCanceledException, which ends the calling shift.
	/// </summary>
	private async Task ShowMoveToFirstPagePrompt(
		string shiftPageOrLine,
		int shiftTotalAmount,
		int moveToFirstPage
	) {
		// With ShowQuantityAs.None, Humanizer returns only the word, singular or plural to suit
		// the number, for example "lines" for 3.
		var shift = shiftPageOrLine.ToQuantity(shiftTotalAmount, ShowQuantityAs.None);
		var move = "line".ToQuantity(moveToFirstPage, ShowQuantityAs.None);
		var msgBox = NavigationService.CreateMessageDialog();
		msgBox.Message =
			$"To shift {shiftPageOrLine} numbers back by {shiftTotalAmount} {shift}," +
				$" {moveToFirstPage} {move} from the second page must be moved" +
				" to the end of the first page." +
			Str.Nl2 +
			"Do you want to continue?";
		msgBox.DisplayName = $"Shift {shiftPageOrLine.Titleize()} Numbers Backward";
		msgBox.Icon = MessageBoxIcon.Question;
		msgBox.IsYesOptionVisible = true;
		msgBox.YesOkCaption = $"Yes, Shift {shiftPageOrLine.Titleize().Pluralize()}";
		msgBox.IsNoOptionVisible = true;
		msgBox.NoCaption = $"No, Cancel";
		var dialogResult = await msgBox.ShowDialog();
		if (dialogResult != DialogResult.Yes) {
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// The prompt starts at 1 and is bounded from 1 to max. Anything but Yes throws
	/// OperationCanceledException, so the calling shift runs no further.
	/// </summary>
	private async Task<int> ShowPageLineShiftPrompt(
		string pageOrLine,
		string forwardOrBackward,
		int max
	) {
		var numericPrompt = _numericPromptModelFactory();
		numericPrompt.NumericValue = 1;
		numericPrompt.DisplayName =
			$"Shift {pageOrLine.Titleize()} Numbers {forwardOrBackward.Titleize()}";
		numericPrompt.Prompt =
			$"Please enter the number of {pageOrLine.ToLower().Pluralize()}" +
			$" to shift {forwardOrBackward.ToLower()}:";
		numericPrompt.Minimum = 1;
		numericPrompt.Maximum = max;
		var dialogResult = await numericPrompt.ShowDialog();
		if (dialogResult != DialogResult.Yes) {
			throw new OperationCanceledException();
		}
		return (int)numericPrompt.NumericValue;
	}

	/// <summary>
	/// Yes asks to move the first page's extra lines to page 2 before shifting, and No asks to
	/// shift everything by inserting blanks. Cancel throws OperationCanceledException; any other
	/// result is returned.
	/// </summary>
	private async Task<DialogResult> ShowMoveToSecondPagePrompt(
		int firstPageExtraLineCount,
		int moveLineCount
	) {
		var firstPageLineCount = "line".ToQuantity(firstPageExtraLineCount, ShowQuantityAs.None);
		var moveLine = "line".ToQuantity(moveLineCount, ShowQuantityAs.None);
		var msgBox = NavigationService.CreateMessageDialog();
		msgBox.Message =
			$"The first page of the transcript has {firstPageExtraLineCount} extra" +
				$" {firstPageLineCount}." +
			Str.Nl2 +
		$"Do you want to shift the line numbers by first moving {moveLineCount} extra" +
				$" {moveLine} to" +
			$" the second page, or do you want to shift all lines from the" +
				$" start of the transcript?";
		msgBox.DisplayName = "Shift Line Numbers Forward";
		msgBox.Icon = MessageBoxIcon.Question;
		msgBox.YesOkCaption = $"Move {moveLine.Titleize()}" +
			" to Second Page, then Shift";
		msgBox.IsYesOptionVisible = true;
		msgBox.NoCaption = $"Shift All Lines from Start";
		msgBox.IsNoOptionVisible = true;
		msgBox.CancelCaption = "Cancel";
		msgBox.IsCancelOptionVisible = true;
		var result = await msgBox.ShowDialog();
		if (result == DialogResult.Cancel) {
			throw new OperationCanceledException();
		}
		return result;
	}

	/// <summary>
	/// Follows the same pattern for splitting the first page's extra lines into new pages: Yes
	/// means split first, and No means only renumber.
	/// </summary>
	private async Task<DialogResult> ShowMoveToNewPagesPrompt(
		int firstPageExtraLineCount,
		int movePageCount
	) {
		var firstPageLineCount = "line".ToQuantity(firstPageExtraLineCount, ShowQuantityAs.None) ?? "";
		var newPage = "page".ToQuantity(movePageCount, ShowQuantityAs.None) ?? "";
		var msgBox = NavigationService.CreateMessageDialog();
		msgBox.Message =
			$"The first page of the transcript has {firstPageExtraLineCount} extra" +
				$" {firstPageLineCount},"+
				$" which can be used to shift page numbers by inserting {movePageCount}" +
				$" additional {newPage}." +
			Str.Nl2 +
		$"Do you want to shift the page numbers by first inserting {movePageCount} new" +
				$" {newPage}" +
				$" after the first page then moving the extra {firstPageLineCount}" +
				$" to the new {newPage}," +
			$" or do you want to shift all pages from the start of the transcript?";
		msgBox.DisplayName = "Shift Page Numbers Forward";
		msgBox.Icon = MessageBoxIcon.Question;
		msgBox.YesOkCaption = $"Move {firstPageLineCount.Titleize()}" +
			$" to New {newPage.Titleize()}, then Shift";
		msgBox.IsYesOptionVisible = true;
		msgBox.NoCaption = $"Shift All Pages from Start";
		msgBox.IsNoOptionVisible = true;
		msgBox.CancelCaption = "Cancel";
		msgBox.IsCancelOptionVisible = true;
		var result = await msgBox.ShowDialog();
		if (result == DialogResult.Cancel) {
			throw new OperationCanceledException();
		}
		return result;
	}

	#endregion Private Methods

	#region Private Static Methods

	/// <summary>
	/// Adds offset to the page number of each line from beginIndex on and keeps the line numbers,
	/// so an offset of -2 turns 3:5 into 1:5. It then rebuilds the counts from all lines in the
	/// caller's dictionary.
	/// </summary>
	private static void SimpleShiftPages(
		IList<ITranscriptLineViewModel> lines,
		int beginIndex,
		int offset,
		Dictionary<int, int> lineCountsByPage
	) {
		foreach (var line in lines.Skip(beginIndex)) {
			var page = line.Item.Page;
			var lineNumber = line.Item.Line;
			line.SetPageLine(new PageLine(page + offset, lineNumber));
		}
		GetLineCountsByPage(lines, lineCountsByPage);
	}

	/// <summary>
	/// Numbers lines consecutively from beginValue, moving to the next page once a page has reached
	/// its count from lineCountsByPage, or linesPerPage for a page not listed. Example: counts {1:
	/// 26} with 25 a page put 26 lines on page 1 and 25 on each later page. The count is checked
	/// after a line is numbered, so a page with a count of 0 still gets one line.
	/// </summary>
	private static void ReassignPageLines(
		IList<ITranscriptLineViewModel> lines,
		int beginIndex,
		PageLine beginValue,
		int linesPerPage,
		Dictionary<int, int> lineCountsByPage
	) {
		var page = beginValue.Page;
		var lineNumber = beginValue.Line;
		foreach (var line in lines.Skip(beginIndex)) {
			line.SetPageLine(new PageLine(page, lineNumber));
			lineNumber++;
			var linePage = line.Item.Page;
			if (!lineCountsByPage.TryGetValue(linePage, out var count)) {
				count = linesPerPage;
			}
			if (lineNumber > count) {
				lineNumber = 1;
				page++;
			}
		}
		GetLineCountsByPage(lines, lineCountsByPage);
	}

	/// <summary>
	/// Maps each page number to the number of lines that carry it.
	/// </summary>
	private static Dictionary<int, int> GetLineCountsByPage(
		IList<ITranscriptLineViewModel> lines
	) {
		return lines.GroupBy(l => l.Item.PageLine.Page)
			.ToDictionary(l => l.Key, l => l.Count());
	}

	/// <summary>
	/// Refills the caller's dictionary in place, so the references held by the shift methods stay
	/// current.
	/// </summary>
	private static void GetLineCountsByPage(
		IList<ITranscriptLineViewModel> lines,
		Dictionary<int, int> counts
	) {
		counts.Clear();
		var groups = GetLineCountsByPage(lines);
		foreach (var pair in groups) {
			counts.Add(pair.Key, pair.Value);
		}
	}

	/// <summary>
	/// Counts blank or whitespace lines at the very start, stopping at the first line with text or
	/// on another page. The list must not be empty.
	/// </summary>
	private static int CountStartingBlankLines(ObservableList<ITranscriptLineViewModel> lines) {
		var firstPage = lines[0].Item.PageLine.Page;
		return lines.TakeWhile(l => l.Item.PageLine.Page == firstPage &&
			string.IsNullOrWhiteSpace(l.Item.Text)
		).Count();
	}

	private static void PurgeStartingBlankLines(
		ObservableList<ITranscriptLineViewModel> lines,
		int blankLinesToRemove,
		int linesPerPage,
		Dictionary<int, int> lineCountsByPage
	) {
		// Zero returns before any renumbering, leaving the numbering untouched.
		if (blankLinesToRemove == 0) {
			return;
		}
		var blankCount = CountStartingBlankLines(lines);
		if (blankLinesToRemove > blankCount) {
			throw new ArgumentOutOfRangeException(nameof(blankLinesToRemove), blankLinesToRemove, null);
		}
		for (var i = 0; i < blankLinesToRemove; i++) {
			if (!string.IsNullOrWhiteSpace(lines[0].Item.Text)) {
				break;
			}
			lines.Remove(lines[0]);
		}
		var firstPageNumber = lines[0].Item.Page;
		var firstPageLine = new PageLine(firstPageNumber, 1);
		ReassignPageLines(lines, 0, firstPageLine, linesPerPage, lineCountsByPage);
	}

	private static List<ITranscriptLineViewModel> GetFirstPageLines(
		ObservableList<ITranscriptLineViewModel> lines,
		out int firstPageNumber
	) {
		firstPageNumber = lines[0].Item.Page;
		var first = firstPageNumber;
		return lines.TakeWhile(l => l.Item.Page == first).ToList();
	}

	private static List<ITranscriptLineViewModel> GetLastPageLines(
		IReadOnlyList<ITranscriptLineViewModel> lines,
		out int lastPageNumber
	) {
		lastPageNumber = lines[^1].Item.Page;
		var last = lastPageNumber;
		return lines.Reverse().TakeWhile(l => l.Item.Page == last).Reverse().ToList();
	}

	/// <summary>
	/// Removes leading and trailing pages made only of blank lines and sets their counts to 0, then
	/// pads the last page with blank lines up to transcriptLinesPerPage.
	/// </summary>
	private static void TrimAndPadPages(
		ObservableList<ITranscriptLineViewModel> lines,
		Dictionary<int, int> lineCountsByPage,
		int transcriptLinesPerPage
	) {
		if (lines.Count == 0) {
			return;
		}
		bool all;
		List<ITranscriptLineViewModel> firstPageLines;
		do {
			firstPageLines = GetFirstPageLines(lines, out var pageNumber);
			all = firstPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));
			if (all) {
				lines.RemoveRange(0, firstPageLines.Count);
				lineCountsByPage[pageNumber] = 0;
			}
		} while (all);
		List<ITranscriptLineViewModel> lastPageLines;
		do {
			lastPageLines = GetLastPageLines(lines, out var pageNumber);
			all = lastPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));
			if (all) {
				lines.RemoveRange(lines.Count - lastPageLines.Count);
				lineCountsByPage[pageNumber] = 0;
			}
		} while (all);
		GetLastPageLines(lines, out var lastPageNumber);
		// lastPageLines holds the last page with text, as found by the loop above; 18 lines on it
		// with 25 a page append 7 blanks.
		var neededLastPageLineCount = transcriptLinesPerPage - lastPageLines.Count;
		if (neededLastPageLineCount > 0) {
			InsertEndingBlankLines(
				lines,
				neededLastPageLineCount,
				lineCountsByPage,
				transcriptLinesPerPage
			);
		}
	}

	/// <summary>
	/// Clones the first line count times into blank lines at the front and adds count to its page's
	/// count. The factory index i gives offset i - 1, so the first clone gets -1 and the rest get
	/// 0, 1 and so on; callers renumber afterwards.
	/// </summary>
	private static void InsertStartingBlankLines(
		ObservableList<ITranscriptLineViewModel> lines,
		int count,
		Dictionary<int, int> lineCountsByPage,
		int transcriptLinesPerPage
	) {
		var firstLine = lines[0];
		InsertBlankLines(lines, 0, count, i => CloneLine(
			firstLine,
			i - 1,
			transcriptLinesPerPage)
		);
		lineCountsByPage[firstLine.Item.Page] += count;
	}

	/// <summary>
	/// Appends count blank clones of the last line with offsets 1 to count, and adds count to that
	/// line's page.
	/// </summary>
	private static void InsertEndingBlankLines(
		ObservableList<ITranscriptLineViewModel> lines,
		int count,
		Dictionary<int, int> lineCountsByPage,
		int transcriptLinesPerPage
	) {
		var lastLine = lines[^1];
		InsertBlankLines(lines, lines.Count, count, i => CloneLine(
			lastLine,
			i + 1,
			transcriptLinesPerPage
		));
		lineCountsByPage[lastLine.Item.Page] += count;
	}

	/// <summary>
	/// Makes an empty, unsynced copy of source whose index is offset lines away. A negative offset
	/// places its zero-length time range at the source's start; any other offset places it at the
	/// source's end.
	/// </summary>
	private static ITranscriptLineViewModel CloneLine(
		ITranscriptLineViewModel source,
		int offset,
		int linesPerPage
	) {
		TimeRange videoTimeRange;
		if (offset < 0) {
			videoTimeRange = new(
				source.SyncInfo.VideoTimeRange.Begin,
				source.SyncInfo.VideoTimeRange.Begin
			);
		} else {
			videoTimeRange = new(
				source.SyncInfo.VideoTimeRange.End,
				source.SyncInfo.VideoTimeRange.End
			)
			;
		}
		var newLine = source.Clone(true, true);
		newLine.LineIndex = source.LineIndex + offset;
		newLine.SyncInfo = TranscriptLineSyncInfo.Unsynced(
			videoTimeRange,
			source.SyncInfo.SegmentBarcodeId
		);
		newLine.Item.IsSynced = false;
		newLine.Item.Text = string.Empty;
		newLine.SetPageLine(source.Item.PageLine.AddLines(offset, linesPerPage));
		return newLine;
	}

	/// <summary>
	/// Builds every line first, then inserts them all with one InsertRange call.
	/// </summary>
	private static void InsertBlankLines(
		ObservableList<ITranscriptLineViewModel> lines,
		int atIndex,
		int count,
		Func<int, ITranscriptLineViewModel> factory
	) {
		var newLines = new List<ITranscriptLineViewModel>();
		for (var i = 0; i < count; i++) {
			var line = factory(i);
			newLines.Add(line);
		}
		lines.InsertRange(atIndex, newLines.AsReadOnlyArray());
	}

	#endregion Private Static Methods

	#region Public Methods

	/// <summary>
	/// Replace All matching occurrences of any change lines.
	/// </summary>
	public void ReplaceAll() {
		// Runs FindAll first so the matches reflect the current text and options. Each match is
		// made active and replaced without its own status message, and one summary is sent at the
		// end.
		FindAll();
		var results = SearchResults.ReadOnly;
		foreach (var result in results) {
			ActiveMatch = result;
			Replace(notifySearchStatus: false);
		}
		ClearSearchResults();
		//Display status
		var status = $"Replaced {"match".ToQuantity(results.Count, "N0")} for '{SearchText}'.";
		ViewModelContext.AppMessenger.Notify(status);
	}

	/// <summary>
	/// Replace an occurrence of any text
	/// </summary>
	public void Replace() {
		Replace(notifySearchStatus: true);
	}

	/// <summary>
	/// Replace an occurrence of any text
	/// </summary>
	public void Replace(bool notifySearchStatus) {
		// The search text is only checked for null here; the match itself supplies the text that
		// is replaced.
		var match = ActiveMatch;
		var replacement = ReplaceText;
		var regex = SearchText;
		if (match == null || replacement == null || regex == null) {
			return;
		}
		TranscriptSearchMatch[]? updatedMatches = null;
		// A match on one line has its text replaced in place, and other matches on that line are
		// kept, those after it moved by the change in length.
		if (match.Spans.Count == 1) {
			var firstSpan = match.Spans[0];
			firstSpan.Line.Item.Text = firstSpan.Line.Item.Text?.Replace(
				firstSpan.Range,
				replacement
			);
			updatedMatches = firstSpan.Line.MatchInfo.Matches
				.Where(m => !m.Spans.Contains(firstSpan)).ToArray();
			TranscriptSearchMatch.ShiftMatchSpans(updatedMatches, firstSpan.Line, firstSpan.Range.End,
				replacement.Length - firstSpan.Range.Length);
			firstSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(
				updatedMatches.ToReadOnly()
			);
		} else {
			var firstSpan = match.Spans[0];
			var firstSpanOtherMatches = firstSpan.Line.MatchInfo.Matches
				.Where(m => !m.Spans.Contains(firstSpan)).ToArray();
			var secondSpan = match.Spans[1];
			var secondSpanOtherMatches = secondSpan.Line.MatchInfo.Matches
				.Where(m => !m.Spans.Contains(secondSpan)).ToArray();
			var firstSpanText = firstSpan.Line.Item.Text ?? string.Empty;
			var secondSpanText = secondSpan.Line.Item.Text ?? string.Empty;
			// A match that spans two lines is split at the spaces in the replacement; the first
			// word always goes to the first line and a last word after it to the second line, and
			// the words between go to the first line only while the first line's text before the
			// match is shorter than the second line's text after it.
			var words = replacement.Split(' ').ToList();
			var firstWordList = firstSpanText[..firstSpan.Range.Begin];
			var secondWordList = secondSpanText[
				(secondSpan.Range.End + 1)..^0];
			var secondHalfWordList = "";
			var firstWordListCount = firstWordList.Length;
			var secondWordListCount = secondWordList.Length;
			firstWordList += words.First();
			words.Remove(words.First());
			// Both lengths are taken once before the loop, so all middle words go to the same
			// line. For "big red dog" with 10 characters before the match and 20 after it, "big"
			// and "red" go to the first line and "dog" to the second.
			while (words.Count > 1) {
				var word = " " + words.First();
				if (firstWordListCount < secondWordListCount) {
					firstWordList += word;
				} else {
					secondHalfWordList += word;
				}
				words.Remove(words.First());
			}
			// A one-word replacement has already gone to the first line, leaving no word to move.
			secondHalfWordList = secondHalfWordList + " " + words.FirstOrDefault();
			// Each line's text becomes its remaining text plus its share of the replacement,
			// trimmed; text after the match on the first line is not kept.
			firstSpan.Line.Item.Text = firstSpanText.Replace(firstSpanText, firstWordList).Trim();
			secondSpan.Line.Item.Text =
				secondSpanText.Replace(secondSpanText, secondHalfWordList + secondWordList).Trim();
			// The second line's other matches after the span move with the text that followed it.
			TranscriptSearchMatch.ShiftMatchSpans(secondSpanOtherMatches, secondSpan.Line, secondSpan.Range.End,
				secondSpan.Line.Item.Text.Length - secondWordList.TrimEnd().Length - (secondSpan.Range.End + 1));
			firstSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(
				firstSpanOtherMatches.ToReadOnly()
			);
			secondSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(
				secondSpanOtherMatches.ToReadOnly()
			);
		}
		// The replaced match leaves the results and the active match is cleared, so a following
		// FindNext picks another match.
		ActiveMatch = null;
		SearchResults.Remove(match);
		RefreshSearchStatus(notifySearchStatus);
	}

	/// <summary>
	/// Replace an occurrence of any text and go to the next
	/// </summary>
	public void ReplaceAndFindNext() {
		Replace();
		FindNext();
	}

	/// <summary>
	/// Move to the next matched word after the top line
	/// </summary>
	public void FindNext() {
		// Picks the first result whose first line comes after the top line by LineIndex, and wraps
		// to the first result when none does. The top line itself is skipped, so a match on it is
		// reached only after wrapping.
		var lines = Lines;
		if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText)) {
			return;
		}
		if (SearchResults.Count == 0) {
			FindAll();
		}
		var topLine = TranscriptTopLine ?? SelectedTranscriptLine ?? lines.FirstOrDefault();
		var topIndex = topLine?.LineIndex ?? 0;
		var result = SearchResults.FirstOrDefault(r => {
			var line = r.Lines.FirstOrDefault();
			if (line == null) {
				return false;
			}
			return line.LineIndex > topIndex;
		});
		if (result == null) {
			topIndex = 0;
			result = SearchResults.FirstOrDefault(r => {
				var line = r.Lines.FirstOrDefault();
				if (line == null) {
					return false;
				}
				return line.LineIndex >= topIndex;
			});
		}
		ActiveMatch = result;
		if (ActiveMatch == null) {
			TranscriptTopLine = lines[0];
		} else {
			TranscriptTopLine = result.Lines[0];
		}
	}

	/// <summary>
	/// Search all text for the needle
	/// </summary>
	public void FindAll() {
		// Old results are cleared first, which also resets the match marks on their lines.
		ClearSearchResults();
		var lines = Lines;
		var text = SearchText;
		if (lines.Count == 0 || string.IsNullOrWhiteSpace(text)) {
			OnPropertyChanged(nameof(HasSearchText));
			return;
		}
		SearchedText = text;
		if (!IsSearchCaseSensitive) {
			// Lowercased for case-insensitive searches; SearchedText keeps the text as typed.
			text = text.ToLower();
		}
		var resultList = new List<TranscriptSearchMatch>();
		var activeMatchIsSet = false;
		for (var i = 0; i < lines.Count; i++) {
			var line = lines[i];
			// The next line is passed so that a match can run on from this line into it.
			var nextLine = i < lines.Count - 1 ? lines[i + 1] : null;
			if (!line.TryFindText(
				text,
				IsSearchCaseSensitive,
				IsSearchWholeWord,
				nextLine
			)) {
				continue;
			}
			if (!activeMatchIsSet) {
				ActiveMatch = line.MatchInfo.Matches.FirstOrDefault();
				activeMatchIsSet = true;
			}
			// A match that runs over from the previous line is already listed there.
			resultList.AddRange(line.MatchInfo.Matches.Where(m => m.Lines[0] == line));
		}
		SearchResults.SetItems(resultList.AsReadOnlyArray());
		RefreshSearchStatus(true);
	}

	/// <summary>
	/// Builds a status such as "Found 3 matches for 'x'." It is always stored in SearchStatus but
	/// sent to the messenger only when asked.
	/// </summary>
	public void RefreshSearchStatus(bool notifySearchStatus) {
		var count = SearchResults.Count;
		var status =
			$"Found {"match".ToQuantity(count, "N0")} for '{SearchText}'.";
		if (notifySearchStatus) {
			ViewModelContext.AppMessenger.Notify(status);
		}
		SearchStatus = status;
		OnPropertyChanged(nameof(HasSearchText));
	}

	/// <summary>
	/// Move to the previous matched word after the top line
	/// </summary>
	public void FindPrevious() {
		// Walks backward through Lines by position from the top line, wrapping from the first line
		// to the last, and stops at the first earlier match. On the top line it steps to the match
		// before the active one, or to the line's last match when none is active.
		var lines = Lines;
		if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText)) {
			return;
		}
		if (SearchResults.Count == 0) {
			FindAll();
		}
		var topLine = TranscriptTopLine ?? SelectedTranscriptLine ?? lines.FirstOrDefault();
		var topIndex = topLine == null ? 0 : Math.Max(0, lines.IndexOf(topLine));
		// iter starts one away from topIndex so the loop condition holds on the first pass. It is
		// then set to topIndex, which ends the walk once it wraps back round.
		var iter = topIndex == 0 ? lines.Count - 1 : topIndex - 1;
		for (var i = topIndex; i != iter; i--) {
			// Below 0 the index is set to the count, so the loop's decrement lands on the last
			// line.
			if (i < 0) {
				var count = lines.Count;
				i = count;
				continue;
			}
			iter = topIndex;
			if (i >= lines.Count) {
				i = -1;
				continue;
			}
			var line = lines[i];
			if (i == topIndex) {
				var previousMatch = line.MatchInfo.ActiveMatch;
				var previousIndex = line.MatchInfo.Matches.IndexOf(previousMatch);
				// With the line's first match active, the walk moves on to earlier lines.
				if (0 <= previousIndex) {
					if (previousIndex > 0) {
						ActiveMatch = line.MatchInfo.Matches[previousIndex - 1];
						break;
					}
					continue;
				}
			}
			// Going backward, a line is entered at its last match, so its earlier ones come next.
			if (line.MatchInfo.HasMatch) {
				ActiveMatch = line.MatchInfo.Matches[^1];
				TranscriptTopLine = line;
				break;
			}
		}
	}

	/// <summary>
	/// clears the search results.
	/// </summary>
	/// <returns>Nothing</returns>
	public void ClearSearch() {
		// Setting SearchText to empty clears the results again through its setter.
		ClearSearchResults();
		SearchedText = "";
		SearchText = "";
		ReplaceText = "";
	}

	#endregion Public Methods

	#region Private Methods

	/// <summary>
	/// clears the search results.
	/// </summary>
	/// <returns>Nothing</returns>
	private void ClearSearchResults() {
		SearchStatus = "";
		// ActiveMatch is cleared before the lines' match info is reset, so its setter removes the
		// active mark first.
		ActiveMatch = null;
		foreach (var line in SearchResults.ReadOnly.SelectMany(l => l.Lines)) {
			line.MatchInfo = TranscriptSearchMatchInfo.None;
		}
		SearchResults.Clear();
		OnPropertyChanged(nameof(HasSearchText));
		// The view is scrolled back to the top after the results are cleared, or to no line when
		// none are loaded.
		TranscriptTopLine = Lines.FirstOrDefault();
	}

	/// <summary>
	/// check shiftability
	/// </summary>
	private void CheckShiftability() {
		// Line numbers can go back when there is a page before the first, a later page to pull
		// from, or a blank first line to remove. Page numbers can go back without the blank case.
		// Forward shifts are allowed whenever lines exist.
		var lines = Lines.ReadOnly;
		if (lines.Count == 0) {
			CanShiftLineNumbersForward = false;
			CanShiftLineNumbersBackward = false;
			CanShiftPageNumbersForward = false;
			CanShiftPageNumbersBackward = false;
			return;
		}
		var firstLine = lines[0];
		var lastLine = lines[^1];
		var firstPage = firstLine.Item.PageLine.Page;
		var pageCount = (lastLine.Item.PageLine.Page - firstPage) + 1;
		var hasEmptyFirst = string.IsNullOrWhiteSpace(firstLine.Item.Text);
		CanShiftLineNumbersBackward = ((firstPage > 1 || pageCount > 1) || hasEmptyFirst);
		CanShiftPageNumbersBackward = firstPage > 1 || pageCount > 1;
		CanShiftLineNumbersForward = true;
		CanShiftPageNumbersForward = true;
	}

	#endregion Private Methods

	#region Properties

	private ITranscriptToolkit TranscriptToolkit { get; }
	private bool _isTextEdited;
	private Designation? _designation;
	private Deposition? _deposition;
	private ITranscriptLineViewModel? _transcriptTopLine;
	private int? _selectedPageNumber;
	private string? _searchText;
	private string? _searchStatus;
	private bool _isSearchCaseSensitive;
	private bool _isSearchWholeWord;
	private ITranscriptLineViewModel? _selectedTranscriptLine;
	private TranscriptSearchMatch? _activeMatch;
	private bool _isReplaceActive;
	private string? _replaceText;

	/// <summary>
	/// Holds the text of the last FindAll as typed, before any lowercasing; ClearSearch resets it.
	/// </summary>
	public string? SearchedText { get; private set; }

	public bool IsSearchCaseSensitive {
		get => _isSearchCaseSensitive;
		set {
			if (!Notifier.SetProperty(ref _isSearchCaseSensitive, value)) {
				return;
			}
			// Changing the option reruns the search while there is search text or a result.
			if (HasSearchText) {
				FindAll();
			}
			OnPropertyChanged(nameof(IsSearchCaseSensitive));
		}
	}

	public bool IsSearchWholeWord {
		get => _isSearchWholeWord;
		set {
			if (!Notifier.SetProperty(ref _isSearchWholeWord, value)) {
				return;
			}
			if (HasSearchText) {
				FindAll();
			}
			OnPropertyChanged(nameof(IsSearchWholeWord));
		}
	}

	/// <summary>
	/// Designation being edited.
	/// </summary>
	public Designation? Designation {
		get => _designation;
		set {
			if (!Notifier.SetProperty(ref _designation, value)) {
				return;
			}
			// A non-null designation takes its deposition from its grandparent, keeping the
			// current one when that is missing, and retitles the dialog. Setting null keeps both.
			if (value != null) {
				Deposition = value?.Parent?.Parent ?? Deposition;
				DisplayName = "Edit Designation Text";
			}
			OnPropertyChanged(nameof(IsDesignation));
			OnPropertyChanged(nameof(IsFullTranscript));
			OnPropertyChanged(nameof(CanRevertChanges));
			OnPropertyChanged(nameof(Designation));
		}
	}

	public ITranscriptLineViewModel? SelectedTranscriptLine {
		get => _selectedTranscriptLine;
		set {
			if (!Notifier.SetProperty(ref _selectedTranscriptLine, value)) {
				return;
			}
			OnPropertyChanged(nameof(HasSelectedTranscriptLine));
			OnPropertyChanged(nameof(SelectedTranscriptLine));
		}
	}

	public bool HasSelectedTranscriptLine => SelectedTranscriptLine != null;
	public ObservableList<ITranscriptLineViewModel> Lines { get; } = new();
	/// <summary>
	/// Holds the designation's original lines, aligned by index with Lines; OnYesResult compares
	/// against them.
	/// </summary>
	private IReadOnlyArray<TranscriptLine> OriginalLines { get; set; }
		= ReadOnlyArray<TranscriptLine>.Empty;

	/// <summary>
	/// Deposition being edited.
	/// </summary>
	public Deposition? Deposition {
		get => _deposition;
		set {
			if (!Notifier.SetProperty(ref _deposition, value)) {
				return;
			}
			OnPropertyChanged(nameof(Deposition));
		}
	}

	/// <summary>
	/// Indicates if the text can be reverted.
	/// </summary>
	public bool CanRevertChanges => IsDesignation;

	/// <summary>
	/// Indicates if a designation is being edited.
	/// </summary>
	public bool IsDesignation => Designation != null;

	/// <summary>
	/// Indicates if the full transcript is being edited.
	/// </summary>
	public bool IsFullTranscript => Designation == null;

	/// <summary>
	/// Indicates if the text of the designation has been edited.
	/// </summary>
	public bool IsTextEdited {
		get => _isTextEdited;
		set {
			if (!Notifier.SetProperty(ref _isTextEdited, value)) {
				return;
			}
			OnPropertyChanged(nameof(CanRevertChanges));
			OnPropertyChanged(nameof(IsTextEdited));
		}
	}

	/// <summary>
	/// Indicates if there is active match.
	/// </summary>
	public bool HasActiveMatch => ActiveMatch != null;

	/// <summary>
	/// The active match.
	/// </summary>
	public TranscriptSearchMatch? ActiveMatch {
		get => _activeMatch;
		set {
			// Moves the active mark from the old match's lines to the new match's lines;
			// FindPrevious reads it back from each line's MatchInfo.
			var oldMatch = _activeMatch;
			if (!Notifier.SetProperty(ref _activeMatch, value)) {
				return;
			}
			if (oldMatch != null) {
				foreach (var line in oldMatch.Lines) {
					line.MatchInfo = line.MatchInfo.WithNoActiveMatch();
				}
			}
			if (value != null) {
				foreach (var line in value.Lines) {
					line.MatchInfo = line.MatchInfo.WithActiveMatch(value);
				}
			}
			OnPropertyChanged(nameof(HasActiveMatch));
			OnPropertyChanged(nameof(ActiveMatch));
		}
	}

	public bool CanShiftPageNumbersForward {
		get => _canShiftPageNumbersForward;
		set => Notifier.SetProperty(ref _canShiftPageNumbersForward, value);
	}
	private bool _canShiftPageNumbersForward;

	public bool CanShiftPageNumbersBackward {
		get => _canShiftPageNumbersBackward;
		set => Notifier.SetProperty(ref _canShiftPageNumbersBackward, value);
	}
	private bool _canShiftPageNumbersBackward;

	public bool CanShiftLineNumbersForward {
		get => _canShiftLineNumbersForward;
		set => Notifier.SetProperty(ref _canShiftLineNumbersForward, value);
	}
	private bool _canShiftLineNumbersForward;

	public bool CanShiftLineNumbersBackward {
		get => _canShiftLineNumbersBackward;
		set => Notifier.SetProperty(ref _canShiftLineNumbersBackward, value);
	}
	private bool _canShiftLineNumbersBackward;

	public int? SelectedPageNumber {
		get => _selectedPageNumber;
		set => Notifier.SetProperty(ref _selectedPageNumber, value);
	}

	public string? SearchText {
		get => _searchText;
		set {
			if (!Notifier.SetProperty(ref _searchText, value)) {
				return;
			}
			// Any change drops the previous results and their marks.
			OnSearchTextChanged();
			OnPropertyChanged(nameof(HasSearchText));
			OnPropertyChanged(nameof(SearchText));
		}
	}

	protected void OnSearchTextChanged() {
		ClearSearchResults();
	}

	public string? SearchStatus {
		get => _searchStatus;
		set => Notifier.SetProperty(ref _searchStatus, value);
	}

	public string? ReplaceText {
		get => _replaceText;
		set {
			if (!Notifier.SetProperty(ref _replaceText, value)) {
				return;
			}
			OnPropertyChanged(nameof(HasReplaceText));
			OnPropertyChanged(nameof(ReplaceText));
		}
	}

	public bool IsReplaceActive {
		get => _isReplaceActive;
		set => Notifier.SetProperty(ref _isReplaceActive, value);
	}

	/// <summary>
	/// The matches found by the current search.
	/// </summary>
	public ObservableList<TranscriptSearchMatch> SearchResults { get; } = new();

	/// <summary>
	/// Stays true while results remain, even after SearchText has been emptied.
	/// </summary>
	public bool HasSearchText => SearchResults.Count > 0 || !string.IsNullOrEmpty(SearchText);

	public bool HasReplaceText => !string.IsNullOrEmpty(ReplaceText);
	private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;

	/// <summary>
	/// Scrolls to the first line on SelectedPageNumber. When no line matches or the number is null,
	/// the top line stays as it is.
	/// </summary>
	public void GoToSelectedPage() {
		var selectedNumber = SelectedPageNumber;
		foreach (var line in Lines) {
			if (line.Item.Page == selectedNumber) {
				TranscriptTopLine = line;
				break;
			}
		}
	}

	public ITranscriptLineViewModel? TranscriptTopLine {
		get => _transcriptTopLine;
		set => Notifier.SetProperty(ref _transcriptTopLine, value);
	}

	/// <summary>
	/// Reading gives the top line's page and line. Setting loads lines first if none are loaded,
	/// and moves the top line only when FindLineIndex finds the value.
	/// </summary>
	public PageLine? TopLine {
		get => TranscriptTopLine?.Item?.PageLine;
		set {
			var lines = Lines.ReadOnly;
			if (lines.Count == 0) {
				LoadLines();
				lines = Lines.ReadOnly;
			}
			var index = lines.FindLineIndex(value);
			if (index >= 0) {
				TranscriptTopLine = lines[index];
			}
		}
	}

	#endregion Properties
}
