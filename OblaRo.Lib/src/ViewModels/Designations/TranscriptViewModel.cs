/*
 * Holds an ordered transcript in Lines, with page and line numbers, and lets the user renumber it
 * or search and replace its text. Each of the four shift commands asks for an amount through a
 * numeric prompt and may ask for confirmation. It then works on a page-to-line-count dictionary
 * built from Lines. ReassignPageLines or SimpleShiftPages renumber the lines and rebuild that
 * dictionary in place, TrimAndPadPages drops blank edge pages and pads the last one, and
 * CheckShiftability refreshes the Can* flags. A refused prompt throws OperationCanceledException
 * before Lines is changed. Search goes through FindAll, which fills SearchResults from each line's
 * TryFindText; FindNext, FindPrevious and Replace move or use up ActiveMatch, whose setter keeps
 * each affected line's MatchInfo in step.
 */
using Humanizer;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptViewModel))]
public class TranscriptViewModel : ViewModelBase, ITranscriptViewModel
{
  private bool _isTextEdited;
  private ITranscriptLineViewModel? _transcriptTopLine;
  private int? _selectedPageNumber;
  private string? _searchText;
  private string? _searchStatus;
  private bool _isSearchCaseSensitive;
  private bool _isSearchWholeWord;
  private ITranscriptLineViewModel? _selectedTranscriptLine;
  /// <summary>
  /// The match the user is on. Assigning it through ActiveMatch marks or unmarks it in the
  /// MatchInfo of every line it covers.
  /// </summary>
  private TranscriptSearchMatch? _activeMatch;
  private bool _isReplaceActive;
  private string? _replaceText;
  private bool _canShiftLineNumbersForward;
  private bool _canShiftLineNumbersBackward;
  private bool _canShiftPageNumbersForward;
  private bool _canShiftPageNumbersBackward;
  /// <summary>
  /// Called once per ShowPageLineShiftPrompt call to get the numeric dialog that asks for a shift
  /// amount.
  /// </summary>
  private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;

  /// <summary>
  /// The transcript in display order. The shift commands read lines[0] and page runs from the
  /// start, so they expect a non-empty list ordered by page and then by line. FindNext and
  /// FindPrevious treat LineIndex values as positions in this list, which holds only while each
  /// line's LineIndex equals its index here.
  /// </summary>
  public ObservableList<ITranscriptLineViewModel> Lines { get; } =
    new ObservableList<ITranscriptLineViewModel>();
  /// <summary>
  /// Matches in line order, each listed once under the line where it begins; FindNext and
  /// FindPrevious depend on that order.
  /// </summary>
  public ObservableList<TranscriptSearchMatch> SearchResults { get; } =
    new ObservableList<TranscriptSearchMatch>();

  public TranscriptViewModel(
    Func<INumericPromptDialogViewModel> numericPromptModelFactory,
    IViewModelContext viewModelContext)
    : base(viewModelContext)
  {
    _numericPromptModelFactory = numericPromptModelFactory;

    this.SetViewSynchronizationEnabled(Lines, true);
  }

  /// <summary>
  /// Moves every line's number back by the amount entered. Blank lines at the start of the first
  /// page are used up first. The rest is taken from the following page when the transcript starts
  /// on page 1, so page 1 grows, or otherwise by opening the previous page. Example, 25 lines per
  /// page, page 1 of 25 lines starting with 2 blank ones, shift 5: the 2 blank lines are removed,
  /// the user confirms moving 3, and page 1 ends with 28 lines, its 23 text lines plus 5 pulled up
  /// from page 2.
  /// </summary>
  public async Task ShiftLineNumbersBackward()
  {
    var lines = Lines;
    var linesPerPage = GetLinesPerPage(lines);
    var firstPageNumber = lines[0].Item.Page;
    var blankLines = CountStartingBlankLines(lines);
    var lineCounts = GetLineCountsByPage(lines);
    var firstPageLineCount = lineCounts[firstPageNumber];
    // On page 1 the prompt's limit is the lines that can still be pulled up: at most 99 lines in
    // all, minus the first page's non-blank lines. On later pages a shift of up to one page less a
    // line is allowed, since it only reaches into the previous page.
    var max = Math.Min(99, lines.Count);
    var shiftLinesBackwardBy = await ShowPageLineShiftPrompt( //
      "line", //
      "backward", //
      firstPageNumber > 1 //
        ? linesPerPage - 1 //
        : max - (firstPageLineCount - blankLines));
    // Blank leading lines are used up first; only the remainder has to come from moving or
    // renumbering other lines. With 2 blank lines and a shift of 5, 2 are removed and 3 remain to
    // move.
    var removeStartingBlankLineCount = Math.Min(shiftLinesBackwardBy, blankLines);
    var moveLineCount = shiftLinesBackwardBy - removeStartingBlankLineCount;
    var isMovingLinesRequired = firstPageNumber == 1 && moveLineCount > 0;

    // prompt if moving lines to first page is required - cancel operation if user refuses
    if (isMovingLinesRequired)
    {
      // Throws OperationCanceledException unless the user answers Yes, which leaves Lines
      // unchanged.
      await ShowMoveToFirstPagePrompt("line", shiftLinesBackwardBy, moveLineCount);
    }

    // remove blank starting lines
    PurgeStartingBlankLines(lines, removeStartingBlankLineCount, linesPerPage, lineCounts);

    // fill in the gap at the end of the first page with lines from the following page if required
    if (isMovingLinesRequired)
    {
      // Growing the first page's count makes ReassignPageLines pull that many lines up from the
      // following pages, which moves every later line back by the full amount.
      lineCounts[firstPageNumber] += moveLineCount;

      ReassignPageLines(lines, 0, new PageLine(firstPageNumber, 1), linesPerPage, lineCounts);
    }
    else if (moveLineCount > 0)
    {
      // This branch runs only when the transcript does not start on page 1, so a previous page
      // exists to open.
      Guard.IsBetween(2, int.MaxValue, firstPageNumber);

      var newPageNumber = firstPageNumber - 1;
      var numPreviousLinesToKeep = linesPerPage - moveLineCount;

      InsertStartingBlankLines(lines, numPreviousLinesToKeep, lineCounts, linesPerPage);

      // InsertStartingBlankLines added the inserted count to this page, so its original length is
      // put back. The new page can be added with Add because the counts only hold pages from
      // firstPageNumber on.
      lineCounts[firstPageNumber] = firstPageLineCount;
      lineCounts.Add(newPageNumber, linesPerPage);

      ReassignPageLines(lines, 0, new PageLine(newPageNumber, 1), linesPerPage, lineCounts);
    }

    // trim/pad pages
    TrimAndPadPages(lines, lineCounts, linesPerPage);

    // Reached only after a completed shift; a cancelled prompt throws past it.
    CheckShiftability();
  }

  /// <summary>
  /// Pushes line numbers forward by inserting blank lines at the top of the first page, so that
  /// page's last lines spill onto the next page. If the first page is longer than a normal page,
  /// the user may let its surplus take part of the shift. Example, 25 lines per page, first page of
  /// 28 lines, shift 5 answered Yes: the count drops to 25 and the shift to 2. Page 1 becomes 2
  /// blank lines plus 23 text lines, and page 2 starts with the other 5 former page-1 lines.
  /// Answered No, page 1 keeps 28 lines: 5 blank plus the first 23.
  /// </summary>
  public async Task ShiftLineNumbersForward()
  {
    var lines = Lines;
    var linesPerPage = GetLinesPerPage(lines);
    var firstPageNumber = lines[0].Item.Page;
    var lineCounts = GetLineCountsByPage(lines);
    var firstPageLineCount = lineCounts[firstPageNumber];
    var firstPageExtraLineCount = firstPageLineCount - linesPerPage;
    var shiftLinesForwardMax = linesPerPage - 1;
    var shiftLinesForwardBy = await ShowPageLineShiftPrompt( //
      "line", //
      "forward", //
      shiftLinesForwardMax);

    // prompt if any extra lines needed to be if extra lines on first page
    if (firstPageExtraLineCount > 0)
    {
      // No more than the requested shift is taken from the surplus. With 3 extra lines and a shift
      // of 2, only 2 move and the shift becomes 0.
      var entireFirstPageExtraLineCount = Math.Min(firstPageExtraLineCount, shiftLinesForwardBy);
      var prompt = await ShowMoveToSecondPagePrompt(
        firstPageExtraLineCount,
        entireFirstPageExtraLineCount);

      if (prompt == DialogResult.Yes)
      {
        lineCounts[firstPageNumber] -= entireFirstPageExtraLineCount;
        shiftLinesForwardBy -= entireFirstPageExtraLineCount;
      }
    }

    // Once the counts are settled, the first page is the first lineCounts[firstPageNumber] lines.
    // That number is used below to keep the page's length after blank lines are added.
    var firstPageLines = lines.Take(lineCounts[firstPageNumber]).ToList();

    // shift first page line numbers
    foreach (var line in firstPageLines)
    {
      line.SetPageLine(new PageLine(firstPageNumber, line.Item.Line + shiftLinesForwardBy));
    }

    // insert blank lines
    InsertStartingBlankLines(lines, shiftLinesForwardBy, lineCounts, linesPerPage);

    // Undoes the count InsertStartingBlankLines added, so the first page keeps its length and the
    // inserted blank lines push the same number of its last lines onto the next page.
    lineCounts[firstPageNumber] = firstPageLines.Count;

    // re-assign line numbers for entire transcript
    ReassignPageLines(lines, 0, new PageLine(firstPageNumber, 1), linesPerPage, lineCounts);

    // trim/pad pages
    TrimAndPadPages(lines, lineCounts, linesPerPage);

    CheckShiftability();
  }

  /// <summary>
  /// Lowers page numbers by the amount entered, in up to three ways in this order: whole blank
  /// pages at the start are dropped, the first page's own offset from page 1 is used, and whatever
  /// is left merges following pages into the first page. Example, 25 lines per page, 100 lines on
  /// pages 3 to 6, shift 3: 2 comes from the offset and 1 page is merged. Page 3 takes 50 lines and
  /// is then renumbered page 1, and the former page 6 ends up as page 3.
  /// </summary>
  public async Task ShiftPageNumbersBackward()
  {
    var lines = Lines;
    var linesPerPage = GetLinesPerPage(lines);
    var firstLine = lines[0];
    var lastLine = lines[^1];
    var lineCounts = GetLineCountsByPage(lines);
    var firstPageNumber = firstLine.Item.PageLine.Page;
    var lastPageNumber = lastLine.Item.PageLine.Page;
    var firstPageNumberOffsetFromOne = firstPageNumber - 1;
    var firstPageLineCount = lineCounts[firstPageNumber];
    // The number of whole pages that may be merged: the lines beyond the first page, counting at
    // most 99 lines in all, divided by the page length. With 100 lines and 25-line pages this is
    // (99 - 25) / 25 = 2.
    var allowedPagesToRemove = (Math.Min(99, lines.Count) - firstPageLineCount) / linesPerPage;
    var currentPageNumberStartOffset = firstPageNumberOffsetFromOne;
    // Only blank lines at the start of the first page are counted, so this is the number of whole
    // pages' worth of blank lines there.
    var maxRemoveFirstBlankPageCount = CountStartingBlankLines(lines) / linesPerPage;
    var max = allowedPagesToRemove + currentPageNumberStartOffset + maxRemoveFirstBlankPageCount;
    var shiftPagesBackwardBy = await ShowPageLineShiftPrompt("page", "backward", max);

    var shiftFirstPageBackwardBy = Math.Min(firstPageNumberOffsetFromOne, shiftPagesBackwardBy);
    // What remains after the offset and the blank pages; only a positive value forces merging. In
    // the example, 3 - 2 - 0 = 1.
    var movePageCount = shiftPagesBackwardBy - firstPageNumberOffsetFromOne - maxRemoveFirstBlankPageCount;

    // if we can't shift up all of the way to the first page, move pages to the first page and ask the user
    // if that's okay; pages will be removed at the end of the operation
    if (movePageCount > 0)
    {
      // Merging starts after any blank pages that will be removed. Each merged page's count is
      // added to the first page. Every page from begin on takes the count of the page
      // movePageCount above it, or 0 past the last page, so later pages close the gap; walking
      // upward reads each higher page before it is overwritten. In the example page 3 goes from 25
      // to 50, pages 4 and 5 take 25 each, and page 6 becomes 0.
      var begin = firstPageNumber + maxRemoveFirstBlankPageCount + 1;
      var end = begin + movePageCount - 1;
      var extraLineCount = 0;

      for (var page = begin; page <= lastPageNumber; page++)
      {
        if (page <= end)
        {
          var extraPageLineCount = lineCounts[page];

          extraLineCount += extraPageLineCount;

          lineCounts[firstPageNumber] += extraPageLineCount;
        }

        lineCounts[page] = page + movePageCount <= lastPageNumber
          ? lineCounts[page + movePageCount] //
          : 0;
      }

      // Asks for confirmation before any line is touched; a refusal throws and leaves Lines as it
      // was.
      await ShowMoveToFirstPagePrompt("page", shiftPagesBackwardBy, extraLineCount);
    }

    // either remove unused blank starting page(s) or move some lines from the end to the beginning to be added later
    if (maxRemoveFirstBlankPageCount > 0 || movePageCount > 0)
    {
      if (maxRemoveFirstBlankPageCount > 0)
      {
        // Blank lines are removed in whole pages. Each remaining page's count slides down by that
        // many pages, and the top ones become 0.
        lines.RemoveRange(0, linesPerPage * maxRemoveFirstBlankPageCount);

        for (var page = firstPageNumber; page <= lastPageNumber; page++)
        {
          if (page > lastPageNumber - maxRemoveFirstBlankPageCount)
          {
            lineCounts[page] = 0;
          }
          else
          {
            lineCounts[page] = lineCounts[page + maxRemoveFirstBlankPageCount];
          }
        }
      }

      var newStartLine = new PageLine(firstPageNumber, 1);

      ReassignPageLines(lines, 0, newStartLine, linesPerPage, lineCounts);
    }

    if (shiftFirstPageBackwardBy > 0)
    {
      // The first page's own offset is used last, by subtracting it from every page number; line
      // numbers stay the same.
      SimpleShiftPages(lines, 0, -shiftFirstPageBackwardBy, lineCounts);
    }

    TrimAndPadPages(lines, lineCounts, linesPerPage);

    CheckShiftability();
  }

  /// <summary>
  /// Raises page numbers by the amount entered. When the first page holds at least one whole extra
  /// page of lines beyond a normal page, the user may split those off as new pages right after it;
  /// only the rest of the shift is then applied to all pages. Example, 25 lines per page, first
  /// page 1 with 80 lines, shift 3 answered Yes: 2 pages are split off and page 1 keeps 30 lines.
  /// After the remaining shift of 1, the first page is page 2, the split pages are 3 and 4, and the
  /// old page 2 is page 5.
  /// </summary>
  public async Task ShiftPageNumbersForward()
  {
    var lines = Lines;
    var linesPerPage = GetLinesPerPage(lines);
    var firstLine = lines[0];
    var firstPageNumber = firstLine.Item.Page;
    var lineCounts = GetLineCountsByPage(lines);
    var firstPageLineCount = lineCounts[firstPageNumber];
    var firstPageExtraLineCount = firstPageLineCount - linesPerPage;
    // Integer division counts whole surplus pages only: 55 extra lines at 25 per page give 2.
    var extraPageCount = firstPageExtraLineCount / linesPerPage;
    var shiftPagesForwardBy = await ShowPageLineShiftPrompt("page", "forward", 1000000);

    if (extraPageCount > 0)
    {
      // Only as many pages are split off as the shift needs; the rest of the extra lines stay on the
      // first page.
      var movePageCount = Math.Min(extraPageCount, shiftPagesForwardBy);
      var prompt = await ShowMoveToNewPagesPrompt(firstPageExtraLineCount, movePageCount);

      if (prompt == DialogResult.Yes)
      {
        // Later pages are moved out of the way first, which leaves movePageCount free page numbers
        // right after the first page.
        var secondPageFirstLine = lines.FirstOrDefault(l => l.Item.Page == firstPageNumber + 1);
        var secondPageFirstLineIndex = secondPageFirstLine != null
          ? lines.IndexOf(secondPageFirstLine) //
          : -1;
        if (secondPageFirstLineIndex == -1)
        {
          throw new Exception("Unable to locate second transcript page.");
        }

        SimpleShiftPages(lines, secondPageFirstLineIndex, movePageCount, lineCounts);

        var firstPageLines = lines.TakeWhile(l => l.Item.Page == firstPageNumber).ToList();

        for (var newPageOffset = 0; newPageOffset < movePageCount; newPageOffset++)
        {
          // Takes a page-sized block from the end of the first page. Later iterations take earlier
          // blocks and give them smaller page numbers, each numbered from line 1.
          var newPageFirstExtraLines = firstPageLines.Skip(Math.Max(0, firstPageLines.Count - linesPerPage)).ToList();
          var removeCount = newPageFirstExtraLines.Count;

          firstPageLines.RemoveRange(firstPageLines.Count - removeCount, removeCount);

          var newPageLineNumber = 1;

          foreach (var line in newPageFirstExtraLines)
          {
            line.SetPageLine(new PageLine(firstPageNumber + movePageCount - newPageOffset, newPageLineNumber++));
          }
        }

        // The new pages already provide this much of the shift.
        shiftPagesForwardBy -= movePageCount;
      }
    }

    if (shiftPagesForwardBy > 0)
    {
      // Applies the rest of the shift, or all of it when the user chose No, to every line's page
      // number.
      SimpleShiftPages(lines, 0, shiftPagesForwardBy, lineCounts);
    }

    TrimAndPadPages(lines, lineCounts, linesPerPage);

    CheckShiftability();
  }

  /// <summary>
  /// Asks the user to confirm moving lines up from the second page. Humanizer's ToQuantity with
  /// ShowQuantityAs.None returns just the unit word in the right number, such as "lines" for 3 or
  /// "line" for 1. Any answer other than Yes throws OperationCanceledException, which aborts the
  /// calling shift.
  /// </summary>
  private async Task ShowMoveToFirstPagePrompt(
    string shiftPageOrLine,
    int shiftTotalAmount,
    int moveToFirstPage)
  {
    var shiftAmountUnits = shiftPageOrLine.ToQuantity(shiftTotalAmount, ShowQuantityAs.None);
    var firstPageUnits = "line".ToQuantity(moveToFirstPage, ShowQuantityAs.None);

    IMessageBoxViewModel prompt = NavigationService.CreateMessageDialog(null);
    ((IMessageBoxConfig)prompt).Message = //
      $"To shift line numbers back by {shiftTotalAmount} {shiftAmountUnits}," +
      $" {moveToFirstPage} {firstPageUnits} from the second page must be moved to the end of the first page." +
      Str.Nl2 +
      "Do you want to continue?";
    ((IWindowViewModel)prompt).DisplayName = "Shift " + shiftPageOrLine.Titleize() + " Numbers Backward";
    ((IMessageBoxConfig)prompt).Icon = MessageBoxIcon.Question;
    ((IMessageBoxConfig)prompt).IsYesOptionVisible = true;
    ((IOkCancelCaptionConfig)prompt).YesOkCaption = "Yes, Shift " + shiftPageOrLine.Titleize() + "s"; // Yes, Shift Lines
    ((IMessageBoxConfig)prompt).IsNoOptionVisible = true;
    ((IYesNoCancelCaptionConfig)prompt).NoCaption = "No, Cancel"; // No, Cancel

    if (await prompt.ShowDialog() != DialogResult.Yes)
    {
      throw new OperationCanceledException();
    }
  }

  /// <summary>
  /// Asks for a shift amount between 1 and max, starting at 1, and returns it. Any answer other
  /// than Yes throws OperationCanceledException. The decimal value is cast to int, which drops any
  /// fraction.
  /// </summary>
  private async Task<int> ShowPageLineShiftPrompt(
    string pageOrLine,
    string forwardOrBackward,
    int max)
  {
    INumericPromptDialogViewModel numericPrompt = _numericPromptModelFactory();

    numericPrompt.NumericValue = 1M;
    ((IWindowViewModel)numericPrompt).DisplayName = "Shift " + pageOrLine.Titleize() + " Numbers " + forwardOrBackward.Titleize();
    ((IPromptDialogViewModel)numericPrompt).Prompt =
      $"Please enter the number of {pageOrLine.ToLower()}s to shift {forwardOrBackward.ToLower()}:";
    numericPrompt.Minimum = 1M;
    numericPrompt.Maximum = (decimal)max;

    if (await numericPrompt.ShowDialog() != DialogResult.Yes)
    {
      throw new OperationCanceledException();
    }

    return (int)numericPrompt.NumericValue;
  }

  /// <summary>
  /// Offers Yes, No and Cancel. Cancel throws, and the caller treats Yes as "move the first page's
  /// extra lines to the second page first" and any other returned answer as "shift everything from
  /// the start".
  /// </summary>
  private async Task<DialogResult> ShowMoveToSecondPagePrompt(
    int firstPageExtraLineCount,
    int moveLineCount)
  {
    var firstLinesUnits = "line".ToQuantity(firstPageExtraLineCount, ShowQuantityAs.None);
    var movePageAmountUnits = "line".ToQuantity(moveLineCount, ShowQuantityAs.None);

    IMessageBoxViewModel prompt = NavigationService.CreateMessageDialog(null);
    ((IMessageBoxConfig)prompt).Message = //
      $"The first page of the transcript has {firstPageExtraLineCount} extra {firstLinesUnits}." +
      Str.Nl2 +
      $"Do you want to shift the line numbers by first moving {moveLineCount} extra" + //
      " " + movePageAmountUnits +
      " to the second page, or do you want to shift all lines from the start of the transcript?";
    ((IWindowViewModel)prompt).DisplayName = "Shift Line Numbers Forward";
    ((IMessageBoxConfig)prompt).Icon = MessageBoxIcon.Question;
    ((IOkCancelCaptionConfig)prompt).YesOkCaption = "Move " + movePageAmountUnits.Titleize() + " to Second Page, then Shift";
    ((IMessageBoxConfig)prompt).IsYesOptionVisible = true;
    ((IYesNoCancelCaptionConfig)prompt).NoCaption = "Shift All Lines from Start";
    ((IMessageBoxConfig)prompt).IsNoOptionVisible = true;
    ((IOkCancelCaptionConfig)prompt).CancelCaption = "Cancel";
    ((IMessageBoxConfig)prompt).IsCancelOptionVisible = true;

    var result = await prompt.ShowDialog();

    // Cancel (also what closing the prompt gives) throws. Callers compare the result with Yes to
    // tell the two other choices apart.
    if (result == DialogResult.Cancel)
    {
      throw new OperationCanceledException();
    }
    return result;
  }

  /// <summary>
  /// Offers Yes, No and Cancel. Cancel throws, and the caller treats Yes as "split the extra lines
  /// into new pages first" and any other returned answer as "shift all pages from the start".
  /// </summary>
  private async Task<DialogResult> ShowMoveToNewPagesPrompt(
    int firstPageExtraLineCount,
    int movePageCount)
  {
    var firstLinesUnits = "line".ToQuantity(firstPageExtraLineCount, ShowQuantityAs.None);
    var movePageAmountUnits = "page".ToQuantity(movePageCount, ShowQuantityAs.None);

    IMessageBoxViewModel prompt = NavigationService.CreateMessageDialog(null);
    ((IMessageBoxConfig)prompt).Message = //
      $"The first page of the transcript has {firstPageExtraLineCount} extra {firstLinesUnits}," +
      $" which can be used to shift page numbers by inserting {movePageCount} additional {movePageAmountUnits}." +
      Str.Nl2 +
      $"Do you want to shift the page numbers by first inserting {movePageCount} new" + // 
      $" {movePageAmountUnits} after the first page then moving the extra {firstLinesUnits} to the new" + //
      " " + movePageAmountUnits +
      ", or do you want to shift all pages from the start of the transcript?";
    ((IWindowViewModel)prompt).DisplayName = "Shift Page Numbers Forward";
    ((IMessageBoxConfig)prompt).Icon = MessageBoxIcon.Question;
    ((IOkCancelCaptionConfig)prompt).YesOkCaption = $"Move {firstLinesUnits.Titleize()} to New {movePageAmountUnits.Titleize()}, then Shift";
    ((IMessageBoxConfig)prompt).IsYesOptionVisible = true;
    ((IYesNoCancelCaptionConfig)prompt).NoCaption = "Shift All Pages from Start";
    ((IMessageBoxConfig)prompt).IsNoOptionVisible = true;
    ((IOkCancelCaptionConfig)prompt).CancelCaption = "Cancel";
    ((IMessageBoxConfig)prompt).IsCancelOptionVisible = true;

    var result = await prompt.ShowDialog();

    if (result == DialogResult.Cancel)
    {
      throw new OperationCanceledException();
    }
    return result;
  }

  /// <summary>
  /// Adds offset to the page number of every line from beginIndex on and leaves line numbers alone;
  /// a negative offset moves pages back. It then rebuilds the caller's counts dictionary in place
  /// from the result.
  /// </summary>
  private static void SimpleShiftPages(
    IList<ITranscriptLineViewModel> lines,
    int beginIndex,
    int offset,
    Dictionary<int, int> lineCountsByPage)
  {
    foreach (var line in lines.Skip(beginIndex))
    {
      var page = line.Item.Page;
      var lineNumber = line.Item.Line;

      line.SetPageLine(new PageLine(page + offset, lineNumber));
    }

    GetLineCountsByPage(lines, lineCountsByPage);
  }

  private static void ReassignPageLines(
    ObservableList<ITranscriptLineViewModel> lines,
    int beginIndex,
    PageLine beginValue,
    int linesPerPage,
    Dictionary<int, int> lineCountsByPage)
  {
    var page = beginValue.Page;
    var lineNumber = beginValue.Line;

    foreach (var line in lines.Skip(beginIndex))
    {
      line.SetPageLine(new PageLine(page, lineNumber));

      lineNumber++;

      var linesInPage = lineCountsByPage.TryGetValue(line.Item.Page, out var pageLineCount) ? pageLineCount : linesPerPage;

      if (lineNumber > linesInPage)
      {
        lineNumber = 1;
        page++;
      }
    }

    GetLineCountsByPage(lines, lineCountsByPage);
  }

  private static int GetLinesPerPage(IList<ITranscriptLineViewModel> lines)
  {
    // collect the line endings - the map will have a count for the number of times that line number ends
    // a page (which is also the number of pages that line number is used on) - the line number key with
    // the highest value is the the line number that most frequently ends a page - the most frequently
    // occurring line number must be the number of lines per page

    var lineCountsByEnd = new Dictionary<int, int>();
    var previousPageLine = new PageLine(1, 1);

    foreach (var line in lines)
    {
      var currentPageLine = line.Item.PageLine;

      // A drop in line number marks a page break, and the previous line's number is that page's
      // length. Only pages followed by another page are counted, so a short last page never votes:
      // pages of 25, 25 and 10 lines give {25: 2} and a result of 25.
      if (currentPageLine.Line < previousPageLine.Line)
      {
        var isPageValid = currentPageLine.Page >= previousPageLine.Page;

        // A drop in line number must come with the same or a later page, or the guard fails.
        Guard.IsTrue(isPageValid);

        if (lineCountsByEnd.TryGetValue(previousPageLine.Line, out var currentCount))
        {
          lineCountsByEnd[previousPageLine.Line] = ++currentCount;
        }
        else
        {
          lineCountsByEnd.Add(previousPageLine.Line, 1);
        }
      }

      previousPageLine = currentPageLine;
    }

    // A transcript that never wraps to a new page is one page long, so its last line number is
    // the page length.
    if (lineCountsByEnd.Count == 0)
    {
      return previousPageLine.Line;
    }

    // Picks the line number that most often closes a page. Ties go to whichever entry the
    // aggregate keeps first.
    return lineCountsByEnd.Aggregate((x, y) => x.Value > y.Value ? x : y).Key;
  }

  /// <summary>
  /// Maps each page number present to the number of lines on it; pages with no lines have no entry.
  /// </summary>
  private static Dictionary<int, int> GetLineCountsByPage(IList<ITranscriptLineViewModel> lines)
  {
    return lines //
      .GroupBy(l => l.Item.PageLine.Page) //
      .ToDictionary(l => l.Key, l => l.Count());
  }

  /// <summary>
  /// Refills the caller's dictionary instead of replacing it, so the counts object shared across a
  /// shift method sees the new values.
  /// </summary>
  private static void GetLineCountsByPage(
    IList<ITranscriptLineViewModel> lines,
    Dictionary<int, int> counts)
  {
    counts.Clear();

    foreach (var countsByPage in GetLineCountsByPage(lines))
    {
      counts.Add(countsByPage.Key, countsByPage.Value);
    }
  }

  /// <summary>
  /// Counts the unbroken run of null or whitespace lines at the very start. It stops at the first
  /// text line or the end of the first page.
  /// </summary>
  private static int CountStartingBlankLines(ObservableList<ITranscriptLineViewModel> lines)
  {
    var firstPage = lines[0].Item.PageLine.Page;

    return lines
      .TakeWhile(l => l.Item.PageLine.Page == firstPage && string.IsNullOrWhiteSpace(l.Item.Text))
      .Count();
  }

  private static void PurgeStartingBlankLines(
    ObservableList<ITranscriptLineViewModel> lines,
    int blankLinesToRemove,
    int linesPerPage,
    Dictionary<int, int> lineCountsByPage)
  {
    if (blankLinesToRemove == 0)
    {
      return;
    }

    var blankStartingLines = CountStartingBlankLines(lines);

    if (blankLinesToRemove > blankStartingLines)
    {
      throw new ArgumentOutOfRangeException(nameof(blankLinesToRemove), blankLinesToRemove, null);
    }

    // remove remaining blank starting lines
    for (var i = 0; i < blankLinesToRemove; i++)
    {
      if (!string.IsNullOrWhiteSpace(lines[0].Item.Text))
      {
        break;
      }

      lines.Remove(lines[0]);
    }

    // re-assign line numbers for entire transcript
    var firstPageNumber = lines[0].Item.Page;
    var firstPageLineNumber = new PageLine(firstPageNumber, 1);

    ReassignPageLines(lines, 0, firstPageLineNumber, linesPerPage, lineCountsByPage);
  }

  /// <summary>
  /// Returns a copy of the unbroken run of lines on the first line's page, and reports that page.
  /// </summary>
  private static List<ITranscriptLineViewModel> GetFirstPageLines(
    ObservableList<ITranscriptLineViewModel> lines,
    out int firstPageNumber)
  {
    firstPageNumber = lines[0].Item.Page;

    // out parameters cannot be captured in a lambda, so the page number is copied to a local for
    // TakeWhile.
    var first = firstPageNumber;

    return lines.TakeWhile(l => l.Item.Page == first).ToList();
  }

  /// <summary>
  /// Like GetFirstPageLines for the run at the end, found by walking the list backward and then
  /// restoring the order.
  /// </summary>
  private static List<ITranscriptLineViewModel> GetLastPageLines(
    IReadOnlyList<ITranscriptLineViewModel> lines,
    out int lastPageNumber)
  {
    lastPageNumber = lines[^1].Item.Page;

    var last = lastPageNumber;

    return lines.Reverse().TakeWhile(l => l.Item.Page == last).Reverse().ToList();
  }

  /// <summary>
  /// Drops every whole page of blank lines at either end and sets those pages' counts to 0. It then
  /// appends blank lines cloned from the last line until the last page has transcriptLinesPerPage
  /// lines. Example: a last page of 10 lines at 25 per page gets 15 blank lines. Only the last page
  /// is padded, and a last page longer than a page is left as it is.
  /// </summary>
  private static void TrimAndPadPages(
    ObservableList<ITranscriptLineViewModel> lines,
    Dictionary<int, int> lineCountsByPage,
    int transcriptLinesPerPage)
  {
    if (lines.Count == 0)
    {
      return;
    }

    // remove entire starting blank pages
    bool removedPreviousPage;

    // Repeats because removing one blank page can expose another.
    do
    {
      var firstPageLines = GetFirstPageLines(lines, out var firstPageNumber);

      removedPreviousPage = firstPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));

      if (removedPreviousPage)
      {
        lines.RemoveRange(0, firstPageLines.Count);

        lineCountsByPage[firstPageNumber] = 0;
      }
    } while (removedPreviousPage);

    // remove entire ending blank pages
    bool removedLastPage;

    do
    {
      var lastPageLines = GetLastPageLines(lines, out var lastPageNumber);

      removedLastPage = lastPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));

      if (removedLastPage)
      {
        lines.RemoveRange(lines.Count - lastPageLines.Count);

        lineCountsByPage[lastPageNumber] = 0;
      }
    } while (removedLastPage);

    // add pages to maintain line count per page
    var lastPageLinesFinal = GetLastPageLines(lines, out _);
    var blankLinesNeeded = transcriptLinesPerPage - lastPageLinesFinal.Count;

    if (blankLinesNeeded > 0)
    {
      InsertEndingBlankLines(lines, blankLinesNeeded, lineCountsByPage, transcriptLinesPerPage);
    }
  }

  /// <summary>
  /// Inserts count blank clones of the current first line at index 0 and adds count to that line's
  /// page entry. Clone i, counting from 0, is made with offset -(i + 1), and the clones keep that
  /// order, so index 0 holds the offset -1 clone. Callers renumber with ReassignPageLines
  /// afterward.
  /// </summary>
  private static void InsertStartingBlankLines(
    ObservableList<ITranscriptLineViewModel> lines,
    int count,
    Dictionary<int, int> lineCountsByPage,
    int transcriptLinesPerPage)
  {
    var firstLine = lines[0];

    InsertBlankLines(lines, 0, count, i => CloneLine(firstLine, i - 1, transcriptLinesPerPage));

    lineCountsByPage[firstLine.Item.Page] += count;
  }

  /// <summary>
  /// Appends count blank clones of the current last line with offsets 1 to count, and adds count to
  /// that line's page entry.
  /// </summary>
  private static void InsertEndingBlankLines(
    ObservableList<ITranscriptLineViewModel> lines,
    int count,
    Dictionary<int, int> lineCountsByPage,
    int transcriptLinesPerPage)
  {
    var lastLine = lines[^1];

    InsertBlankLines(lines, lines.Count, count, i => CloneLine(lastLine, i + 1, transcriptLinesPerPage));

    lineCountsByPage[lastLine.Item.Page] += count;
  }

  /// <summary>
  /// Builds an empty, unsynced copy of source placed offset lines away from it. Its time range has
  /// zero length: at the source's start for a negative offset, at its end otherwise. Its LineIndex
  /// is the source's plus offset; no other line's LineIndex changes.
  /// </summary>
  private static ITranscriptLineViewModel CloneLine(
    ITranscriptLineViewModel source,
    int offset,
    int linesPerPage)
  {
    var timeRange = offset < 0
      ? new TimeRange(source.SyncInfo.VideoTimeRange.Begin, source.SyncInfo.VideoTimeRange.Begin) //
      : new TimeRange(source.SyncInfo.VideoTimeRange.End, source.SyncInfo.VideoTimeRange.End);
    var destination = source.Clone(true, true);

    // generate a new unsynced line with the offset
    destination.LineIndex = source.LineIndex + offset;
    destination.SyncInfo = TranscriptLineSyncInfo.Unsynced(timeRange, source.SyncInfo.SegmentBarcodeId, false);
    destination.Item.IsSynced = false;
    destination.Item.Text = string.Empty;

    destination.SetPageLine(source.Item.PageLine.AddLines(offset, linesPerPage));

    return destination;
  }

  /// <summary>
  /// Creates every line first, calling factory with 0 to count - 1, then inserts them all with one
  /// InsertRange at atIndex.
  /// </summary>
  private static void InsertBlankLines(
    ObservableList<ITranscriptLineViewModel> lines,
    int atIndex,
    int count,
    Func<int, ITranscriptLineViewModel> factory)
  {
    var newLines = new List<ITranscriptLineViewModel>();

    for (var i = 0; i < count; i++)
    {
      var newLine = factory(i);

      newLines.Add(newLine);
    }

    lines.InsertRange(atIndex, newLines.AsReadOnlyArray());
  }

  /// <summary>
  /// Replaces the whole transcript and works out again which shift commands are available.
  /// </summary>
  public void SetLines(IReadOnlyArray<ITranscriptLineViewModel> lines)
  {
    Lines.SetItems(lines);

    CheckShiftability();
  }

  /// <summary>
  /// Scrolls to the first line on SelectedPageNumber by making it the top line. A null or absent
  /// page leaves TranscriptTopLine unchanged.
  /// </summary>
  public void GoToSelectedPage()
  {
    // find the first item with the matching page number and navigate to that item
    var pageNumber = SelectedPageNumber;

    foreach (var line in Lines)
    {
      var page = line.Item.Page;

      if (page == pageNumber)
      {
        TranscriptTopLine = line;

        break;
      }
    }
  }

  /// <summary>
  /// Activates the first match whose first line comes strictly after the top line by LineIndex. The
  /// top line is TranscriptTopLine, else the selected line, else the first line. That match's first
  /// line becomes the new top line, so the next call starts past it. If no later match exists it
  /// wraps to the first match; with none at all it scrolls to the first line. FindAll runs first
  /// when there are no results, such as after the search text changed.
  /// </summary>
  public void FindNext()
  {
    var lines = Lines;

    if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
    {
      return;
    }

    if (SearchResults.Count == 0)
    {
      FindAll();
    }

    var topLine = TranscriptTopLine ?? SelectedTranscriptLine ?? lines.FirstOrDefault();
    var topIndex = topLine?.LineIndex ?? 0;
    var r = SearchResults.FirstOrDefault(r =>
    {
      var firstLine = r.Lines.FirstOrDefault();

      if (firstLine == null)
      {
        return false;
      }

      return firstLine.LineIndex > topIndex;
    });

    // Wrap-around: from index 0 with >=, this is the first result that has any line.
    if (r == null)
    {
      topIndex = 0;
      r = SearchResults.FirstOrDefault(r =>
      {
        var firstLine = r.Lines.FirstOrDefault();

        if (firstLine == null)
        {
          return false;
        }
       return firstLine.LineIndex >= topIndex;
      });
    }

    ActiveMatch = r;

    if (ActiveMatch == null)
    {
      TranscriptTopLine = lines[0];
    }
    else
    {
      TranscriptTopLine = r.Lines[0];
    }
  }

  /// <summary>
  /// Clears earlier results and match marks first. Each line is asked to find the text with the
  /// next line passed in, so a match may run onto that line. The first match found becomes
  /// ActiveMatch, which marks it on its lines; the results are then published in line order and the
  /// status refreshed.
  /// </summary>
  public void FindAll()
  {
    ClearSearchResults();

    var lines = Lines;
    var text = SearchText;

    if (lines.Count == 0 || string.IsNullOrWhiteSpace(text))
    {
      // With an empty search the results are cleared and HasSearchText raised again, but
      // SearchStatus stays empty.
      OnPropertyChanged(nameof(HasSearchText));

      return;
    }

    // SearchedText keeps the text as typed. For a case-insensitive search the lowered text is
    // passed along with the flag.
    SearchedText = text;

    if (!IsSearchCaseSensitive)
    {
      text = text.ToLower();
    }

    List<TranscriptSearchMatch> results = [];
    var setFirstActive = false;

    for (var i = 0; i < lines.Count; i++)
    {
      var line = lines[i];
      var nextLine = i < lines.Count - 1
        ? lines[i + 1]
        : null;

      if (line.TryFindText(text, IsSearchCaseSensitive, IsSearchWholeWord, nextLine))
      {
        if (!setFirstActive)
        {
          ActiveMatch = line.MatchInfo.Matches.FirstOrDefault();

          setFirstActive = true;
        }
        // A match that runs over from the previous line is already listed there.
        results.AddRange(line.MatchInfo.Matches.Where(m => m.Lines[0] == line));
      }
    }

    SearchResults.SetItems(results.AsReadOnlyArray());

    RefreshSearchStatus();
  }

  /// <summary>
  /// Builds the status from the current result count with Humanizer: 3 gives "Found 3 matches for
  /// 'abc'." and 1 gives "Found 1 match for 'abc'.", with N0 adding group separators. The status
  /// goes to the app messenger and is kept in SearchStatus.
  /// </summary>
  public void RefreshSearchStatus()
  {
    var matchCount = SearchResults.Count;
    var status = $"Found {"match".ToQuantity(matchCount, "N0")} for '{SearchText}'.";

    this.ViewModelContext.AppMessenger.Notify(status);

    SearchStatus = status;

    OnPropertyChanged(nameof(HasSearchText));
  }

  /// <summary>
  /// Steps to the match before the active one. It looks first within the top line's own matches,
  /// then line by line backward from the line above, wrapping from the first line to the last, and
  /// takes the last match of the first line that has one. If nothing is found, nothing changes.
  /// </summary>
  public void FindPrevious()
  {
    var lines = Lines;

    if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
    {
      return;
    }

    if (SearchResults.Count == 0)
    {
      FindAll();
    }

    var topLine = TranscriptTopLine ?? SelectedTranscriptLine ?? lines.FirstOrDefault();
    var oldTopIndex = topLine?.LineIndex ?? 0;
    // The first stop index only keeps the loop from ending before it starts. From the first pass
    // on, the stop index is set to the start index, so the walk covers the transcript once and
    // ends just before returning to the starting line. For a one-line transcript the two are equal
    // and the loop does not run.
    var topIndex = oldTopIndex == 0
      ? lines.Count - 1
      : oldTopIndex - 1;

    for (var i = oldTopIndex; i != topIndex; i--)
    {
      if (i < 0)
      {
        var lastIndex = lines.Count - 1;
        var lastLine = lines[lastIndex];

        // Wraps past the last line, so the loop's i-- continues from the last line itself.
        i = lastLine.LineIndex + 1;

        continue;
      }

      topIndex = oldTopIndex;

      // An index past the end goes to -1, so the next pass wraps to the last line.
      if (i >= lines.Count)
      {
        i = -1;

        continue;
      }

      var line = lines[i];

      // If the starting line has no active match, the code falls through and can pick that line's
      // own last match. If the active match is the line's first, the search moves on to earlier
      // lines.
      if (i == oldTopIndex)
      {
        var currentMatch = line.MatchInfo.ActiveMatch;
        var currentMatchIndex = line.MatchInfo.Matches.IndexOf(currentMatch);

        if (currentMatchIndex >= 0)
        {
          // Within the starting line, the match before the active one comes next. That is the order
          // of MatchInfo.Matches, not the text position.
          if (currentMatchIndex > 0)
          {
            ActiveMatch = line.MatchInfo.Matches[currentMatchIndex - 1];

            return;
          }

          continue;
        }
      }

      // Going backward, a line is entered at its last match, so its earlier ones come next.
      if (line.MatchInfo.HasMatch)
      {
        ActiveMatch = line.MatchInfo.Matches[^1];
        TranscriptTopLine = line;

        return;
      }
    }
  }

  /// <summary>
  /// Writes ReplaceText over the active match and then drops that match. Its lines keep their other
  /// matches but no active one, ActiveMatch becomes null, and the match leaves SearchResults. Does
  /// nothing without an active match, a replacement or search text; an empty replacement deletes
  /// the match.
  /// </summary>
  public void Replace()
  {
    var activeMatch = ActiveMatch;
    var replaceWith = ReplaceText;
    var replaceText = SearchText;

    if (activeMatch == null || //
        replaceWith == null || //
        replaceText == null)
    {
      return;
    }

    TranscriptSearchMatch[]? nonActiveMatches = null;

    if (activeMatch.Spans.Count == 1)
    {
      // within line replace only

      var firstSpan = activeMatch.Spans[0];

      // Single line: the span's range is replaced in place.
      firstSpan.Line.Item.Text = firstSpan.Line.Item.Text?.Replace(firstSpan.Range, replaceWith);

      nonActiveMatches = firstSpan.Line.MatchInfo.Matches //
        .Where(m => !m.Spans.Contains(firstSpan)) //
        .ToArray();
      // The other matches after it on the line move by the change in length.
      TranscriptSearchMatch.ShiftMatchSpans(nonActiveMatches, firstSpan.Line, firstSpan.Range.End,
        replaceWith.Length - firstSpan.Range.Length);
      firstSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(nonActiveMatches.ToReadOnly());
    }
    else
    {
      // replace across lines

      // clear the line matches to dump the active match
      var firstSpan = activeMatch.Spans[0];
      // Only the first two spans are used. The first line keeps its text before the match, the
      // second keeps its text after it, and the replacement's words are divided between them.
      nonActiveMatches = firstSpan.Line.MatchInfo.Matches //
        .Where(m => !m.Spans.Contains(firstSpan)) //
        .ToArray();

      var secondSpan = activeMatch.Spans[1];
      var secondSpanNonActiveMatches = secondSpan.Line.MatchInfo.Matches //
        .Where(m => !m.Spans.Contains(secondSpan)) //
        .ToArray();

      var firstText = firstSpan.Line.Item.Text ?? string.Empty;
      var secondText = secondSpan.Line.Item.Text ?? string.Empty;
      // Example for a replacement of "a b c": "a" is appended to the first line. "b" goes to the
      // first line if its kept prefix was shorter than the second line's remainder, and otherwise
      // to the start of the second line. "c" always starts the second line. Both lengths are
      // measured before any words are added, so every middle word goes to the same side.
      var replaceSplit = replaceWith.Split(' ').ToList();
      var firstLineText = firstText[..firstSpan.Range.Begin];
      var secondLineRemainder = secondText[(secondSpan.Range.End + 1)..]; // + 1 to skip the space
      var movedText = string.Empty;

      var firstTextLength = firstLineText.Length;
      var secondTextLength = secondLineRemainder.Length;

      firstLineText += replaceSplit.First();
      replaceSplit.Remove(replaceSplit.First());

      while (replaceSplit.Count > 1)
      {
        var add = " " + replaceSplit.First();
        if (firstTextLength < secondTextLength)
        {
          firstLineText += add;
        }
        else
        {
          movedText += add;
        }

        replaceSplit.Remove(replaceSplit.First());
      }

      // A one-word replacement has already gone to the first line, leaving no word to move.
      var last = replaceSplit.FirstOrDefault();

      movedText = (movedText + " " + last);

      // Both lines are trimmed, which drops the leading space that movedText always starts with.
      firstSpan.Line.Item.Text = firstText.Replace(firstText, firstLineText).Trim();
      secondSpan.Line.Item.Text = secondText.Replace(secondText, movedText + secondLineRemainder).Trim();
      // The second line's other matches after the span move with the text that followed it.
      TranscriptSearchMatch.ShiftMatchSpans(secondSpanNonActiveMatches, secondSpan.Line, secondSpan.Range.End,
        secondSpan.Line.Item.Text.Length - secondLineRemainder.TrimEnd().Length - (secondSpan.Range.End + 1));
      firstSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(nonActiveMatches.ToReadOnly());
      secondSpan.Line.MatchInfo =
        new TranscriptSearchMatchInfo(secondSpanNonActiveMatches.ToReadOnly());
    }

    // The replaced match is dropped, so RefreshSearchStatus reports one match fewer.
    ActiveMatch = null;
    SearchResults.Remove(activeMatch);

    RefreshSearchStatus();
  }

  /// <summary>
  /// After Replace clears ActiveMatch, FindNext picks the next match after the top line, and reruns
  /// FindAll if no results are left.
  /// </summary>
  public void ReplaceAndFindNext()
  {
    Replace();

    FindNext();
  }

  /// <summary>
  /// Rebuilds the results from the current text, then makes each match active in list order and
  /// replaces it. Afterward it clears all search state and scrolls back to the first line.
  /// </summary>
  public void ReplaceAll()
  {
    FindAll();

    foreach (var m in SearchResults.ReadOnly)
    {
      ActiveMatch = m;

      Replace();
    }

    ClearSearchResults();
  }

  /// <summary>
  /// Sets the four command flags from the current first and last lines. A backward shift needs the
  /// transcript to not start on page 1 or to span several pages; a backward line shift also works
  /// when the first line is blank. Forward shifts are always offered once there are lines. Example:
  /// a single page 1 that starts with text allows neither backward shift.
  /// </summary>
  private void CheckShiftability()
  {
    var linesView = Lines.ReadOnly;

    if (linesView.Count == 0)
    {
      CanShiftLineNumbersForward = false;
      CanShiftLineNumbersBackward = false;
      CanShiftPageNumbersForward = false;
      CanShiftPageNumbersBackward = false;

      return;
    }

    var firstLine = linesView[0];
    var lastLine = linesView[^1];
    var firstPage = firstLine.Item.PageLine.Page;
    var pages = lastLine.Item.PageLine.Page - firstPage + 1;
    var isBlank = string.IsNullOrWhiteSpace(firstLine.Item.Text);

    CanShiftLineNumbersBackward = firstPage > 1 || pages > 1 || isBlank;
    CanShiftPageNumbersBackward = firstPage > 1 || pages > 1;
    CanShiftLineNumbersForward = true;
    CanShiftPageNumbersForward = true;
  }

  IReadOnlyObservableList<ITranscriptLineViewModel> ITranscriptViewModel.Lines => Lines;
  public string? SearchedText { get; private set; }
  /// <summary>
  /// A change reruns FindAll whenever HasSearchText is true, so results and status follow the new
  /// option.
  /// </summary>
  public bool IsSearchCaseSensitive
  {
    get => _isSearchCaseSensitive;
    set
    {
      if (!Notifier.SetProperty(ref _isSearchCaseSensitive, value, out _))
      {
        return;
      }

      if (HasSearchText)
      {
        FindAll();
      }

      OnPropertyChanged();
    }
  }
  /// <summary>
  /// A change reruns FindAll whenever HasSearchText is true, so results follow the new whole-word
  /// setting.
  /// </summary>
  public bool IsSearchWholeWord
  {
    get => _isSearchWholeWord;
    set
    {
      if (!Notifier.SetProperty(ref _isSearchWholeWord, value, out _))
      {
        return;
      }

      if (HasSearchText)
      {
        FindAll();
      }

      OnPropertyChanged();
    }
  }
  public ITranscriptLineViewModel? SelectedTranscriptLine
  {
    get => _selectedTranscriptLine;
    set
    {
      if (!Notifier.SetProperty(ref _selectedTranscriptLine, value, out _))
      {
        return;
      }

      OnPropertyChanged(nameof(HasSelectedTranscriptLine));
      OnPropertyChanged();
    }
  }
  /// <summary>
  /// Clears results first, then blanks the texts. If SearchText changes, its setter clears the
  /// results again.
  /// </summary>
  public void ClearSearch()
  {
    ClearSearchResults();

    SearchedText = "";
    SearchText = "";
    ReplaceText = "";
  }
  public bool HasSelectedTranscriptLine => SelectedTranscriptLine != null;
  public bool IsTextEdited
  {
    get => _isTextEdited;
    set
    {
      if (!Notifier.SetProperty(ref _isTextEdited, value, out _))
      {
        return;
      }

      OnPropertyChanged();
    }
  }
  /// <summary>
  /// The setter keeps line highlights in step: lines of the old match get MatchInfo with no active
  /// match, and lines of the new match get it marked active. When SetProperty reports no change,
  /// nothing else happens.
  /// </summary>
  public TranscriptSearchMatch? ActiveMatch
  {
    get => _activeMatch;
    set
    {
      if (!Notifier.SetProperty(ref _activeMatch, value, out var previousValue))
      {
        return;
      }

      if (previousValue != null)
      {
        foreach (var previousLine in previousValue.Lines)
        {
          previousLine.MatchInfo = previousLine.MatchInfo.WithNoActiveMatch();
        }
      }

      if (value != null)
      {
        foreach (var line in value.Lines)
        {
          line.MatchInfo = line.MatchInfo.WithActiveMatch(value);
        }
      }

      OnPropertyChanged();
    }
  }
  public bool CanShiftPageNumbersForward
  {
    get => _canShiftPageNumbersForward;
    set => Notifier.SetProperty(ref _canShiftPageNumbersForward, value);
  }
  public bool CanShiftPageNumbersBackward
  {
    get => _canShiftPageNumbersBackward;
    set => Notifier.SetProperty(ref _canShiftPageNumbersBackward, value);
  }
  public bool CanShiftLineNumbersForward
  {
    get => _canShiftLineNumbersForward;
    set => Notifier.SetProperty(ref _canShiftLineNumbersForward, value);
  }
  public bool CanShiftLineNumbersBackward
  {
    get => _canShiftLineNumbersBackward;
    set => Notifier.SetProperty(ref _canShiftLineNumbersBackward, value);
  }
  public int? SelectedPageNumber
  {
    get => _selectedPageNumber;
    set => Notifier.SetProperty(ref _selectedPageNumber, value);
  }
  /// <summary>
  /// Any change drops the results, ActiveMatch and line marks through ClearSearchResults, so
  /// FindNext or FindPrevious rebuild them on their next call.
  /// </summary>
  public string? SearchText
  {
    get => _searchText;
    set
    {
      if (!Notifier.SetProperty(ref _searchText, value, out _))
      {
        return;
      }

      OnSearchTextChanged();

      OnPropertyChanged(nameof(HasSearchText));
      OnPropertyChanged();
    }
  }
  protected void OnSearchTextChanged() => ClearSearchResults();

  /// <summary>
  /// ActiveMatch is cleared first so its setter removes the active mark. Then every line in a
  /// result is reset to no matches, the list is emptied, and the view goes back to the first line,
  /// or null when there are no lines.
  /// </summary>
  private void ClearSearchResults()
  {
    SearchStatus = "";

    ActiveMatch = null;

    foreach( var resultLine in SearchResults.ReadOnly.SelectMany(l => l.Lines))
    {
      resultLine.MatchInfo = TranscriptSearchMatchInfo.None;
    }

    SearchResults.Clear();

    OnPropertyChanged(nameof(HasSearchText));

    TranscriptTopLine = Lines.FirstOrDefault();
  }

  public string? SearchStatus
  {
    get => _searchStatus;
    set => Notifier.SetProperty(ref _searchStatus, value);
  }
  public string? ReplaceText
  {
    get => _replaceText;
    set
    {
      if (!Notifier.SetProperty(ref _replaceText, value, out _))
      {
        return;
      }

      OnPropertyChanged(nameof(HasReplaceText));
      OnPropertyChanged();
    }
  }
  public bool IsReplaceActive
  {
    get => _isReplaceActive;
    set => Notifier.SetProperty(ref _isReplaceActive, value);
  }
  /// <summary>
  /// True while results remain, even if the search box is empty.
  /// </summary>
  public bool HasSearchText => SearchResults.Count > 0 || !string.IsNullOrEmpty(SearchText);
  public bool HasReplaceText => !string.IsNullOrEmpty(ReplaceText);
  public ITranscriptLineViewModel? TranscriptTopLine
  {
    get => _transcriptTopLine;
    set => Notifier.SetProperty(ref _transcriptTopLine, value);
  }
  /// <summary>
  /// Gives the top line as a page and line. Setting it finds the matching line with FindLineIndex
  /// and scrolls there; an empty transcript or a negative index leaves the top line as it was.
  /// </summary>
  public PageLine? TopLine
  {
    get => TranscriptTopLine?.Item?.PageLine;
    set
    {
      var linesView = Lines.ReadOnly;

      if (linesView.Count == 0) return;

      var topIndex = linesView.FindLineIndex(value);

      if (topIndex >= 0) TranscriptTopLine = linesView[topIndex];
    }
  }
}
