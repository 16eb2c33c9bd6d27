/*
 * Converts the media sidebar settings to and from an XML-serializable form. The constructor that
 * takes the settings copies every model value into this object. Scalars are wrapped in ValueDto,
 * the tags become an array, and each of the seven media trees gets its own MediaTreeSettingsDto.
 * CopyTo runs the other way and writes onto an existing MediaBarSettings only the values this
 * object holds, so anything a partial file leaves out stays unchanged. The wait time is the only
 * value converted on both sides, between a TimeSpan and seconds.
 */
using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.Dto;

/// <summary>
/// Media sidebar settings, including one tree-settings block for each media kind.
/// </summary>
[XmlType(nameof(MediaBarSettings))]
public class MediaBarSettingsDto : DataTransferObject<MediaBarSettings>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to create the object before it fills the
    /// public properties from the file. Every property left unfilled keeps its default, and CopyTo
    /// then skips it.
    /// </summary>
    public MediaBarSettingsDto() { }

    /// <summary>
    /// Copies the current state of the settings, for example before they are saved. Every tree
    /// block is created here, so a file written from this object contains all seven trees.
    /// </summary>
    public MediaBarSettingsDto(MediaBarSettings s)
    {
        // The XML names do not all match the model's names (Video for Audiovisuals, Presentation
        // for MediaScripts, and singular forms). Renaming these properties would change the
        // element names and stop older files from loading these blocks.
        DocumentTreeSettings = new MediaTreeSettingsDto(s.DocumentsTreeSettings);
        VideoTreeSettings = new MediaTreeSettingsDto(s.AudiovisualsTreeSettings);
        TranscriptTreeSettings = new MediaTreeSettingsDto(s.TranscriptsTreeSettings);
        DesignationTreeSettings = new MediaTreeSettingsDto(s.DesignationsTreeSettings);
        PresentationTreeSettings = new MediaTreeSettingsDto(s.MediaScriptsTreeSettings);
        TimelinesTreeSettings = new MediaTreeSettingsDto(s.TimelinesTreeSettings);
        NotebookTreeSettings = new MediaTreeSettingsDto(s.NotebooksTreeSettings);
        // Create wraps each scalar so that CopyTo can later tell a value that was written apart
        // from one that is missing.
        MediaTreeNodeInitialBatchSize = Create(s.MediaTreeNodeInitialBatchSize);
        IsTypeToSelectEnabled = Create(s.IsTypeToSelectEnabled);
        SearchMaxResultCount = Create(s.SearchMaxResultCount);
        AddToTargetNotebookBehavior = Create(s.AddToTargetNotebookBehavior);
        // The wait time is stored as a double in seconds and rebuilt with TimeSpan.FromSeconds on
        // load. For example, 2.5 s is written as 2.5.
        MediaScriptWaitTimeDefault = Create(s.MediaScriptWaitTimeDefault.TotalSeconds);
        MediaScriptAutoAdvanceDefault = Create(s.MediaScriptAutoAdvanceDefault);
        FillBatesAssignNumbersTo = Create(s.FillBatesAssignNumbersTo);
        FillBatesSkipExistingBatesNumbers = Create(s.FillBatesSkipExistingBatesNumbers);
        FillBatesWarnIfConflicts = Create(s.FillBatesWarnIfConflicts);
        AutoOptimizeSlowDocs = Create(s.AutoOptimizeSlowDocs);
        IsAdmittedCaptionColored = Create(s.IsAdmittedCaptionColored);
        IsAdmittedIconColored = Create(s.IsAdmittedIconColored);
        IsAdmittedIndicatorShown = Create(s.IsAdmittedIndicatorShown);
        IsUnadmittedIndicatorShown = Create(s.IsUnadmittedIndicatorShown);
        IsUnadmittedIndicatorShownWhenNoAdmitted = Create(s.IsUnadmittedIndicatorShownWhenNoAdmitted);
        AdmittedColor = Create(s.AdmittedColor);
        // CreateEach wraps each tag. The list is stored even when it is empty, which lets CopyTo
        // apply an empty list and clear the tags.
        NotebookTags = CreateEach(s.NotebookTags);
    }

    /// <summary>
    /// Changes the existing destination in place rather than building a new one, so objects that
    /// already hold references to its tree settings and tag collection still see the loaded values.
    /// </summary>
    public override void CopyTo(MediaBarSettings destination, bool deepCopy = false)
    {
        // Each tree block is applied only when its element was present. Otherwise that tree keeps
        // its current settings.
        DocumentTreeSettings?.CopyTo(destination.DocumentsTreeSettings);
        // Each call copies into the tree-settings object the destination already has, instead of
        // replacing it.
        VideoTreeSettings?.CopyTo(destination.AudiovisualsTreeSettings);
        TranscriptTreeSettings?.CopyTo(destination.TranscriptsTreeSettings);
        DesignationTreeSettings?.CopyTo(destination.DesignationsTreeSettings);
        PresentationTreeSettings?.CopyTo(destination.MediaScriptsTreeSettings);
        TimelinesTreeSettings?.CopyTo(destination.TimelinesTreeSettings);
        NotebookTreeSettings?.CopyTo(destination.NotebooksTreeSettings);
        if (AddToTargetNotebookBehavior.TryGetValue(out var addToTargetNotebookBehavior))
        {
            destination.AddToTargetNotebookBehavior = addToTargetNotebookBehavior;
        }
        if (MediaScriptWaitTimeDefault.TryGetValue(out var mediaScriptWaitTimeDefault))
        {
            // TimeSpan.FromSeconds throws if the stored number is NaN or falls outside the
            // TimeSpan range. A bad wait time in the file therefore stops the rest of this copy.
            destination.MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(mediaScriptWaitTimeDefault);
        }
        if (MediaScriptAutoAdvanceDefault.TryGetValue(out var mediaScriptAutoAdvanceDefault))
        {
            destination.MediaScriptAutoAdvanceDefault = mediaScriptAutoAdvanceDefault;
        }
        if (FillBatesAssignNumbersTo.TryGetValue(out var fillBatesAssignNumbersTo))
        {
            destination.FillBatesAssignNumbersTo = fillBatesAssignNumbersTo;
        }
        if (FillBatesSkipExistingBatesNumbers.TryGetValue(out var fillBatesSkipExistingBatesNumbers))
        {
            destination.FillBatesSkipExistingBatesNumbers = fillBatesSkipExistingBatesNumbers;
        }
        if (FillBatesWarnIfConflicts.TryGetValue(out var fillBatesWarnIfConflicts))
        {
            destination.FillBatesWarnIfConflicts = fillBatesWarnIfConflicts;
        }
       

        // These three fields are compared against default instead of using TryGetValue, so
        // presence is decided by ValueDto equality with its default value.
        if (SearchMaxResultCount != default)
        {
            // Value is read directly because the comparison with default above already serves as
            // the presence check.
            destination.SearchMaxResultCount = SearchMaxResultCount.Value;
        }

        if (MediaTreeNodeInitialBatchSize != default)
        {
            destination.MediaTreeNodeInitialBatchSize = MediaTreeNodeInitialBatchSize.Value;
        }

        if (IsTypeToSelectEnabled != default)
        {
            destination.IsTypeToSelectEnabled = IsTypeToSelectEnabled.Value;
        }
        if (AutoOptimizeSlowDocs.TryGetValue(out var autoOptimizeSlowDocs))
        {
            destination.AutoOptimizeSlowDocs = autoOptimizeSlowDocs;
        }
        if (IsAdmittedCaptionColored.TryGetValue(out var isAdmittedCaptionColored))
        {
            destination.IsAdmittedCaptionColored = isAdmittedCaptionColored;
        }
        if (IsAdmittedIconColored.TryGetValue(out var isAdmittedIconColored))
        {
            destination.IsAdmittedIconColored = isAdmittedIconColored;
        }
        if (IsAdmittedIndicatorShown.TryGetValue(out var isAdmittedIndicatorShown))
        {
            destination.IsAdmittedIndicatorShown = isAdmittedIndicatorShown;
        }
        if (IsUnadmittedIndicatorShown.TryGetValue(out var isUnadmittedIndicatorShown))
        {
            destination.IsUnadmittedIndicatorShown = isUnadmittedIndicatorShown;
        }
        if (IsUnadmittedIndicatorShownWhenNoAdmitted.TryGetValue(out var isUnadmittedIndicatorShownWhenNoAdmitted))
        {
            destination.IsUnadmittedIndicatorShownWhenNoAdmitted = isUnadmittedIndicatorShownWhenNoAdmitted;
        }
        if (AdmittedColor.TryGetValue(out var admittedColor))
        {
            destination.AdmittedColor = admittedColor;
        }
        // Unlike Colors in the stamper settings, an empty tag list is still applied here and
        // replaces the existing tags.
        if (NotebookTags.TryGetValues(out var notebookTags))
        {
            // SetItems fills the existing NotebookTags collection, so the destination keeps the
            // same collection instance.
            destination.NotebookTags.SetItems(notebookTags);
        }
    }

    /// <summary>
    /// XmlSerializer writes elements in the order the properties are declared here, not in the
    /// order the constructor assigns them. Reordering these declarations changes the order of
    /// elements in newly saved files.
    /// </summary>
    public ValueDto<AssignBatesNumbersTo> FillBatesAssignNumbersTo { get; set; }
    public ValueDto<bool> FillBatesSkipExistingBatesNumbers { get; set; }
    public ValueDto<bool> FillBatesWarnIfConflicts { get; set; }
    public ValueDto<MediaBarAddToTargetNotebookBehavior> AddToTargetNotebookBehavior { get; set; }

    /// <summary>
    /// This property, SearchMaxResultCount and IsTypeToSelectEnabled use the comparison with
    /// default in CopyTo rather than TryGetValue.
    /// </summary>
    public ValueDto<int> MediaTreeNodeInitialBatchSize { get; set; }
    public ValueDto<int> SearchMaxResultCount { get; set; }
    public ValueDto<bool> IsTypeToSelectEnabled { get; set; }
    /// <summary>
    /// This value is in seconds. It is rebuilt into a TimeSpan only in CopyTo.
    /// </summary>
    public ValueDto<double> MediaScriptWaitTimeDefault { get; set; }
    public ValueDto<bool> MediaScriptAutoAdvanceDefault { get; set; }
    public ValueDto<bool> AutoOptimizeSlowDocs { get; set; }
    public ValueDto<bool> IsAdmittedIconColored { get; set; }
    public ValueDto<bool> IsAdmittedCaptionColored { get; set; }
    public ValueDto<bool> IsAdmittedIndicatorShown { get; set; }
    public ValueDto<bool> IsUnadmittedIndicatorShown { get; set; }
    public ValueDto<bool> IsUnadmittedIndicatorShownWhenNoAdmitted { get; set; }
    /// <summary>
    /// AdmittedColor is applied on its own, separately from the flags that control whether the
    /// caption and icon are coloured.
    /// </summary>
    public ValueDto<Color> AdmittedColor { get; set; }
    /// <summary>
    /// Each tag is written as a Tag element inside the NotebookTags element.
    /// </summary>
    [XmlArrayItem("Tag")]
    public ValueDto<Tag>[]? NotebookTags { get; set; }
    /// <summary>
    /// A tree block stays null when its element is absent from the file. CopyTo uses
    /// null-conditional calls, so that tree is skipped.
    /// </summary>
    public MediaTreeSettingsDto? DocumentTreeSettings { get; set; }
    public MediaTreeSettingsDto? VideoTreeSettings { get; set; }
    public MediaTreeSettingsDto? TranscriptTreeSettings { get; set; }
    public MediaTreeSettingsDto? DesignationTreeSettings { get; set; }
    public MediaTreeSettingsDto? PresentationTreeSettings { get; set; }
    public MediaTreeSettingsDto? TimelinesTreeSettings { get; set; }
    public MediaTreeSettingsDto? NotebookTreeSettings { get; set; }
}
