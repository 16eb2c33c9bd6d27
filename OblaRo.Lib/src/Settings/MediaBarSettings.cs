/*
 * Keeps the media bar's options as flat values plus seven per-tree settings objects and one tag
 * list, and resets, copies and compares them as a group. The private TreeSettings sequence lists
 * the seven trees in one fixed order, and SetDefaults and CopyTo both walk it, so a tree added to
 * the class takes part in those two only once it is listed there. Flat values go through
 * Notifier.SetProperty setters. The trees and tags are get-only objects whose contents change in
 * place. IsEquivalent compares the flat values and the tag sequence.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.Settings;

/// <summary>
/// Settings of the media bar: the label and sort settings of each media tree, searching, media
/// scripts, Bates numbering, admitted media and notebook tags.
/// </summary>
public class MediaBarSettings : Settings<MediaBarSettings>
{
    /// <summary>
    /// Backing fields for the flat settings. Each is written only through its property's setter,
    /// and all of them receive a value in SetDefaults.
    /// </summary>
    private int _mediaTreeNodeInitialBatchSize;
    private bool _isTypeToSelectEnabled;
    private int _searchMaxResultCount;
    private MediaBarAddToTargetNotebookBehavior _addToTargetNotebookBehavior;
    private TimeSpan _mediaScriptWaitTimeDefault;
    private bool _mediaScriptAutoAdvanceDefault;
    private AssignBatesNumbersTo _fillBatesAssignNumbersTo;
    private bool _fillBatesSkipExistingBatesNumbers;
    private bool _fillBatesWarnIfConflicts;
    private bool _autoOptimizeSlowDocs;
    private bool _isAdmittedCaptionColored;
    private bool _isAdmittedIconColored;
    private bool _isAdmittedIndicatorShown;
    private bool _isUnadmittedIndicatorShown;
    private bool _isUnadmittedIndicatorShownWhenNoAdmitted;
    private Color _admittedColor;

    /// <summary>
    /// SetDefaults is sealed, so this call cannot reach an override in a derived class. The seven
    /// tree objects and the tag list come from initializers, which run before the constructor body,
    /// so they already exist when SetDefaults walks them.
    /// </summary>
    public MediaBarSettings()
    {
        SetDefaults();
    }

    /// <summary>
    /// The tree settings are get-only. Neither copying nor resetting replaces these objects, only
    /// their contents, so a reference taken to one of them keeps pointing at the live settings.
    /// </summary>
    public MediaTreeSettings DocumentsTreeSettings { get; } = new();
    public MediaTreeSettings AudiovisualsTreeSettings { get; } = new();
    public MediaTreeSettings TranscriptsTreeSettings { get; } = new();
    public MediaTreeSettings DesignationsTreeSettings { get; } = new();
    public MediaTreeSettings MediaScriptsTreeSettings { get; } = new();
    public MediaTreeSettings TimelinesTreeSettings { get; } = new();
    public MediaTreeSettings NotebooksTreeSettings { get; } = new();

    /// <summary>
    /// Gets the tags offered for notebooks.
    /// </summary>
    public ObservableList<Tag> NotebookTags { get; } = new();

    public int MediaTreeNodeInitialBatchSize { get => _mediaTreeNodeInitialBatchSize; set => Notifier.SetProperty(ref _mediaTreeNodeInitialBatchSize, value); }
    public bool IsTypeToSelectEnabled { get => _isTypeToSelectEnabled; set => Notifier.SetProperty(ref _isTypeToSelectEnabled, value); }
    public int SearchMaxResultCount { get => _searchMaxResultCount; set => Notifier.SetProperty(ref _searchMaxResultCount, value); }
    public MediaBarAddToTargetNotebookBehavior AddToTargetNotebookBehavior { get => _addToTargetNotebookBehavior; set => Notifier.SetProperty(ref _addToTargetNotebookBehavior, value); }
    public TimeSpan MediaScriptWaitTimeDefault { get => _mediaScriptWaitTimeDefault; set => Notifier.SetProperty(ref _mediaScriptWaitTimeDefault, value); }
    public bool MediaScriptAutoAdvanceDefault { get => _mediaScriptAutoAdvanceDefault; set => Notifier.SetProperty(ref _mediaScriptAutoAdvanceDefault, value); }
    public AssignBatesNumbersTo FillBatesAssignNumbersTo { get => _fillBatesAssignNumbersTo; set => Notifier.SetProperty(ref _fillBatesAssignNumbersTo, value); }
    public bool FillBatesSkipExistingBatesNumbers { get => _fillBatesSkipExistingBatesNumbers; set => Notifier.SetProperty(ref _fillBatesSkipExistingBatesNumbers, value); }
    public bool FillBatesWarnIfConflicts { get => _fillBatesWarnIfConflicts; set => Notifier.SetProperty(ref _fillBatesWarnIfConflicts, value); }
    public bool AutoOptimizeSlowDocs { get => _autoOptimizeSlowDocs; set => Notifier.SetProperty(ref _autoOptimizeSlowDocs, value); }
    public bool IsAdmittedCaptionColored { get => _isAdmittedCaptionColored; set => Notifier.SetProperty(ref _isAdmittedCaptionColored, value); }
    public bool IsAdmittedIconColored { get => _isAdmittedIconColored; set => Notifier.SetProperty(ref _isAdmittedIconColored, value); }
    public bool IsAdmittedIndicatorShown { get => _isAdmittedIndicatorShown; set => Notifier.SetProperty(ref _isAdmittedIndicatorShown, value); }
    public bool IsUnadmittedIndicatorShown { get => _isUnadmittedIndicatorShown; set => Notifier.SetProperty(ref _isUnadmittedIndicatorShown, value); }
    public bool IsUnadmittedIndicatorShownWhenNoAdmitted { get => _isUnadmittedIndicatorShownWhenNoAdmitted; set => Notifier.SetProperty(ref _isUnadmittedIndicatorShownWhenNoAdmitted, value); }
    public Color AdmittedColor { get => _admittedColor; set => Notifier.SetProperty(ref _admittedColor, value); }

    /// <summary>
    /// A new array is built on each read. CopyTo pairs trees by their position in it, and source
    /// and destination line up because both sides read this same property.
    /// </summary>
    private IEnumerable<MediaTreeSettings> TreeSettings => new[]
    {
        DocumentsTreeSettings, AudiovisualsTreeSettings, TranscriptsTreeSettings, DesignationsTreeSettings,
        MediaScriptsTreeSettings, TimelinesTreeSettings, NotebooksTreeSettings,
    };

    /// <summary>
    /// Resets the trees first, then every flat value, then empties the tag list. For example, the
    /// search limit returns to 1000 results, the type-to-select feature is turned on, and the media
    /// script wait returns to five seconds.
    /// </summary>
    public sealed override void SetDefaults()
    {
        foreach (var tree in TreeSettings)
            tree.SetDefaults();

        MediaTreeNodeInitialBatchSize = 100;
        IsTypeToSelectEnabled = true;
        SearchMaxResultCount = 1000;
        AddToTargetNotebookBehavior = MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems;
        MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(5);
        MediaScriptAutoAdvanceDefault = false;
        FillBatesAssignNumbersTo = AssignBatesNumbersTo.SelectedRecords;
        FillBatesSkipExistingBatesNumbers = true;
        FillBatesWarnIfConflicts = true;
        AutoOptimizeSlowDocs = true;
        IsAdmittedCaptionColored = false;
        IsAdmittedIconColored = true;
        IsAdmittedIndicatorShown = true;
        IsUnadmittedIndicatorShown = false;
        IsUnadmittedIndicatorShownWhenNoAdmitted = false;
        AdmittedColor = new Color(0xFF, 0x22, 0x8B, 0x22);
        // After a reset the bar offers no notebook tags until some are added or copied in.
        NotebookTags.Clear();
    }

    /// <summary>
    /// Zip pairs source and destination trees by position and stops at the shorter sequence. Both
    /// sides have seven, so every tree is copied, each with the same deepCopy flag.
    /// </summary>
    public override void CopyTo(MediaBarSettings destination, bool deepCopy = false)
    {
        foreach (var (tree, destinationTree) in TreeSettings.Zip(destination.TreeSettings, (a, b) => (a, b)))
            tree.CopyTo(destinationTree, deepCopy);

        destination.MediaTreeNodeInitialBatchSize = MediaTreeNodeInitialBatchSize;
        destination.IsTypeToSelectEnabled = IsTypeToSelectEnabled;
        destination.SearchMaxResultCount = SearchMaxResultCount;
        destination.AddToTargetNotebookBehavior = AddToTargetNotebookBehavior;
        destination.MediaScriptWaitTimeDefault = MediaScriptWaitTimeDefault;
        destination.MediaScriptAutoAdvanceDefault = MediaScriptAutoAdvanceDefault;
        destination.FillBatesAssignNumbersTo = FillBatesAssignNumbersTo;
        destination.FillBatesSkipExistingBatesNumbers = FillBatesSkipExistingBatesNumbers;
        destination.FillBatesWarnIfConflicts = FillBatesWarnIfConflicts;
        destination.AutoOptimizeSlowDocs = AutoOptimizeSlowDocs;
        destination.IsAdmittedCaptionColored = IsAdmittedCaptionColored;
        destination.IsAdmittedIconColored = IsAdmittedIconColored;
        destination.IsAdmittedIndicatorShown = IsAdmittedIndicatorShown;
        destination.IsUnadmittedIndicatorShown = IsUnadmittedIndicatorShown;
        destination.IsUnadmittedIndicatorShownWhenNoAdmitted = IsUnadmittedIndicatorShownWhenNoAdmitted;
        destination.AdmittedColor = AdmittedColor;
        // The destination keeps its own list object and is given the source's tags through
        // SetItems, reading them from the read-only view.
        destination.NotebookTags.SetItems(NotebookTags.ReadOnly);
    }

    /// <summary>
    /// An argument that is not a MediaBarSettings, including null, is never equivalent. Values are
    /// compared with ==, TimeSpan and Color included. The tags are compared with SequenceEqual,
    /// which needs the same tags in the same order, so tags A,B against B,A are not equivalent.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not MediaBarSettings that)
            return false;

        return MediaTreeNodeInitialBatchSize == that.MediaTreeNodeInitialBatchSize
            && IsTypeToSelectEnabled == that.IsTypeToSelectEnabled
            && SearchMaxResultCount == that.SearchMaxResultCount
            && AddToTargetNotebookBehavior == that.AddToTargetNotebookBehavior
            && MediaScriptWaitTimeDefault == that.MediaScriptWaitTimeDefault
            && MediaScriptAutoAdvanceDefault == that.MediaScriptAutoAdvanceDefault
            && FillBatesAssignNumbersTo == that.FillBatesAssignNumbersTo
            && FillBatesSkipExistingBatesNumbers == that.FillBatesSkipExistingBatesNumbers
            && FillBatesWarnIfConflicts == that.FillBatesWarnIfConflicts
            && AutoOptimizeSlowDocs == that.AutoOptimizeSlowDocs
            && IsAdmittedCaptionColored == that.IsAdmittedCaptionColored
            && IsAdmittedIconColored == that.IsAdmittedIconColored
            && IsAdmittedIndicatorShown == that.IsAdmittedIndicatorShown
            && IsUnadmittedIndicatorShown == that.IsUnadmittedIndicatorShown
            && IsUnadmittedIndicatorShownWhenNoAdmitted == that.IsUnadmittedIndicatorShownWhenNoAdmitted
            && AdmittedColor == that.AdmittedColor
            && NotebookTags.ReadOnly.SequenceEqual(that.NotebookTags.ReadOnly);
    }
}
