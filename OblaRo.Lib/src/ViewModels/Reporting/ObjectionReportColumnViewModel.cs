/*
 * Backs the editor for one column of an objection report. For counters, objections, responses or
 * rulings columns it lets the user pick a source text file. For designation columns it lets the
 * user pick highlighters. Objection-type columns are linked to the column they answer.
 * OnInitialize fills the highlighter options from the transcript toolkit and preselects some,
 * reading the sibling columns held by the owning report view model. Validate then checks the
 * column, showing a warning dialog and returning false at the first problem it finds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Transcripts;
using static OblaRo.Collections.ReadOnlyArray;

namespace OblaRo.ViewModels.Reporting;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IObjectionReportColumnViewModel))]
public class ObjectionReportColumnViewModel : ItemViewModel<ObjectionReportColumn>, IObjectionReportColumnViewModel
{
    /// <summary>
    /// Designation column that an objections column answers; Validate requires it for a
    /// non-placeholder ObjectionsColumn item.
    /// </summary>
    private DesignationsColumn _objectedTo;
    /// <summary>
    /// Objections column that a responses or rulings column answers; Validate requires it for those
    /// column types unless the item is a placeholder.
    /// </summary>
    private ObjectionsColumn _respondedTo;

    public ObjectionReportColumnViewModel(ObjectionReportColumn item, ITranscriptToolkit transcriptToolkit,
        IObjectionReportViewModel owner, IViewModelContext viewModelContext)
        : base(item, viewModelContext)
    {
        Owner = owner;
        TranscriptToolkit = transcriptToolkit;

        this.SetViewSynchronizationEnabled(Highlighters, true);
    }

    /// <summary>
    /// Selectable highlighter options, filled in OnInitialize in the same order as
    /// TranscriptToolkit.Highlighters, so an index here matches the same index in that list.
    /// </summary>
    public Options<Highlighter> Highlighters { get; } = new();

    private ITranscriptToolkit TranscriptToolkit { get; }
    public IObjectionReportViewModel Owner { get; }

    public DesignationsColumn ObjectedTo
    {
        get => _objectedTo;
        set => Notifier.SetProperty(ref _objectedTo, value);
    }

    public ObjectionsColumn? RespondedTo
    {
        get => _respondedTo;
        set => Notifier.SetProperty(ref _respondedTo, value);
    }

    /// <summary>
    /// Opens a text-file dialog seeded with the column's current path, and stores the first chosen
    /// path only when the dialog reports success; cancelling leaves the path unchanged. Designation
    /// columns and any other item type fall through without showing a dialog.
    /// </summary>
    public async Task BrowseForFile()
    {
        switch (Item)
        {
            case CountersColumn column:
                FileDialogResult result = await NavigationService.ShowOpenFileDialog(FileFilter.TextFiles, column.FilePath, "Choose Counters File");

                if (result.Result)
                {
                    // FirstOrDefault yields null if the dialog succeeds with no paths, which sets
                    // FilePath to null.
                    column.FilePath = result.Paths.FirstOrDefault();
                }

                break;
            case ObjectionsColumn column:
                FileDialogResult result1 = await NavigationService.ShowOpenFileDialog(
                    FileFilter.TextFiles, column.FilePath, "Choose Objections File");

                if (result1.Result)
                {
                    column.FilePath = result1.Paths.FirstOrDefault();
                }

                break;
            case ResponsesColumn column:
                FileDialogResult result2 = await NavigationService.ShowOpenFileDialog(
                    FileFilter.TextFiles, column.FilePath, "Choose Responses File");

                if (result2.Result)
                {
                    column.FilePath = result2.Paths.FirstOrDefault();
                }

                break;
            case RulingsColumn column:
            {
                FileDialogResult result3 = await NavigationService.ShowOpenFileDialog(
                    FileFilter.TextFiles, column.FilePath, "Choose Rulings File");

                if (result3.Result)
                {
                    column.FilePath = result3.Paths.FirstOrDefault();
                }

                break;
            }
        }
    }

    /// <summary>
    /// Checks the type-specific requirement first, then the link to a target column. A placeholder
    /// column skips every check and returns true. Only the first failure is shown, as a warning
    /// dialog, before returning false.
    /// </summary>
    public async Task<bool> Validate()
    {
        IReadOnlyArray<Option<Highlighter>> selectedHighlighters = Highlighters.Where(h => h.IsSelected)
                                                                               .ToReadOnly();
        bool isPlaceholder = Item.IsPlaceholder;

        switch (Item)
        {
            case DesignationsColumn:
                // A designation column needs at least one selected highlighter; the other column
                // types need an existing file at their path instead.
                if (!isPlaceholder && selectedHighlighters.Count == 0)
                {
                    await NavigationService.ShowWarningDialog(
                        "Please select one or more highlighters to include in each designation column.", "Error");
                    return false;
                }

                break;
            case ObjectionsColumn objectionsColumn:
                if (!isPlaceholder && !OblaRoContext.FileManager.IsFile(objectionsColumn.FilePath))
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose a valid objections file for each objection column.", "Error");
                    return false;
                }

                break;
            case ResponsesColumn responsesColumn:
                if (!isPlaceholder && !OblaRoContext.FileManager.IsFile(responsesColumn.FilePath))
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose a valid responses file for each response column.", "Error");
                    return false;
                }

                break;
            case RulingsColumn rulingsColumn:
                if (!isPlaceholder && !OblaRoContext.FileManager.IsFile(rulingsColumn.FilePath))
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose a valid rulings file for each rulings column.", "Error");
                    return false;
                }

                break;
        }

        // Counters and designation columns have no target column, so they can't fail this check.
        bool isTargetMissing = Item switch
        {
            ObjectionsColumn => ObjectedTo is null,
            ResponsesColumn or RulingsColumn => RespondedTo is null,
            _ => false
        };

        if (!isPlaceholder && isTargetMissing)
        {
            await NavigationService.ShowWarningDialog(
                "Please choose an \"Objected To\" designation column for each objection column.",
                "Error");
            return false;
        }

        return true;
    }

    protected override async Task OnInitialize()
    {
        await base.OnInitialize();

        // An empty list leaves Highlighters empty and skips all preselection, so a non-placeholder
        // designation column will then fail Validate.
        IReadOnlyArray<Highlighter> thighs = TranscriptToolkit.Highlighters;

        if (thighs.Count == 0)
            return;

        Highlighters.SetItems(thighs.SelectToReadOnly(h => Option.Create(h.DisplayName, h)));

        // Automatically select default highlighters that newly added DesignationsColumns should "claim" by default
        // (each new column gets the "next" highlighter(s) alphabetically, relative to existing columns)
        switch (Item)
        {
            case DesignationsColumn column:
                // A column with saved highlighter ids restores those selections; ids not found
                // among the current options are ignored.
                if (column.HighlighterIds.Count > 0)
                {
                    foreach (int highlighterId in column.HighlighterIds)
                    {
                        Option<Highlighter>? highlighter = Highlighters.FirstOrDefault(i => i.Value.Id == highlighterId);

                        if (highlighter is not null)
                        {
                            highlighter.IsSelected = true;
                        }
                    }
                }
                else
                {
                    // Defaults used when no earlier designation column exists: the first two
                    // highlighters in list order are selected.
                    int selectedHighlighterCount = 2;
                    int startingIndex = 0;
                    IReadOnlyArray<IObjectionReportColumnViewModel> otherColumns = Owner.Columns.ReadOnly;
                    int myIndex = otherColumns.IndexOf(this);

                    // A column not yet in the owner's list is treated as appended at the end, so
                    // every existing column counts as earlier.
                    if (myIndex < 0)
                    {
                        myIndex = otherColumns.Count;
                    }

                    // If other Designation columns already exist, do the above calculations based on the last one added
                    IObjectionReportColumnViewModel? lastDesignationColumn = otherColumns.Take(myIndex)
                                                                                         .LastOrDefault(c => c.Item is DesignationsColumn);

                    if (lastDesignationColumn is not null)
                    {
                        // To match the number of highlighters in the last designation column
                        selectedHighlighterCount = lastDesignationColumn.Highlighters.Count(h => h.IsSelected);

                        // Starting after the last highlighter used in any existing designation columns
                        int lastId = otherColumns.Take(myIndex)
                                                 .Select(c => c.Highlighters.LastOrDefault(h => h.IsSelected)?.Value.Id ?? 0)
                                                 .DefaultIfEmpty()
                                                 .Max();
                        // lastId is the largest id among each earlier column's last selected
                        // highlighter, with 0 for a column with none; it is not the highlighter
                        // latest in list order. If no highlighter has that id, startingIndex stays
                        // 0.
                        Highlighter? lastHighlighter = thighs.LastOrDefault(h => h.Id == lastId);

                        if (lastHighlighter is not null)
                        {
                            // With five highlighters and lastId found at index 3, selection starts
                            // at index 4. If it were found at index 4, the start would reach 5 and
                            // wrap to 0.
                            startingIndex = thighs.IndexOf(lastHighlighter) + 1;

                            // ...and wrapping around if we went past the last
                            if (startingIndex == thighs.Count)
                            {
                                startingIndex = 0;
                            }
                        }
                    }

                    // Select the appropriate number of subsequent highlighters automatically
                    int endingIndex = Math.Min(startingIndex + selectedHighlighterCount, Highlighters.Count);

                    // The end is clamped rather than wrapped. With five highlighters, start 4 and
                    // count 2 give endingIndex 5, so only index 4 is selected.
                    for (int i = startingIndex; i < endingIndex; i++)
                    {
                        Highlighters[i].IsSelected = true;
                    }
                }

                break;
        }
    }
}
