/*
 * Converts the designation settings object to and from a form that XmlSerializer can store. The
 * constructor flattens the live settings: each TimeSpan becomes a count of seconds, enums and
 * flags are wrapped in ValueDto, numeric lists become strings, and nested settings get their own
 * DTOs. CopyTo goes the other way into an existing DesignationSettings. It writes only the values
 * the DTO actually holds, so settings missing from the stored XML keep the destination's current
 * values.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using System.Xml.Serialization;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Dto;

/// <summary>
/// Sets the XML element name, which makes stored files independent of the CLR class name.
/// </summary>
[XmlType("DesignationSettings")]
public class DesignationSettingsDto : DataTransferObject<DesignationSettings>
{
    #region Constructors

    /// <summary>
    /// XmlSerializer needs a parameterless constructor; every property then stays null until it is
    /// deserialized or assigned.
    /// </summary>
    public DesignationSettingsDto() { }

    /// <summary>
    /// Captures a snapshot of s, which must be non-null and have all its nested settings objects
    /// present, because each is dereferenced without a check.
    /// </summary>
    public DesignationSettingsDto(DesignationSettings s)
    {
        // Each highlighter gets its own DTO so it can serialize as a Highlighter element under
        // DefaultHighlighters.
        DefaultHighlighters = s.DefaultHighlighters.SelectToArray(h => new HighlighterSettingsDto(h));
        // TimeSpans are stored as total seconds in a double; for example 2.5 s is stored as 2.5
        // and CopyTo rebuilds it with TimeSpan.FromSeconds.
        PauseIndicatorThreshold = Dto.Create(s.PauseIndicatorThreshold.TotalSeconds);
        // The sizes are turned into one string, which CopyTo splits on commas and parses back with
        // float.Parse.
        TranscriptTextSizes = DataValue.Serialize(s.TranscriptTextSizes, 4);
        ShowTranscriptSearch = Dto.Create(s.ShowTranscriptSearch);
        TuningPrerollTime = Dto.Create(s.TuningPrerollTime.TotalSeconds);
        VideoSize = Dto.Create(s.VideoSize);
        VideoPosition = Dto.Create(s.VideoPosition);
        DesignationScriptSplitMethod = Dto.Create(s.DesignationScriptSplitMethod);
        // The string is kept as it is; a null here is simply not applied by CopyTo.
        DesignationScriptSplitNameFormat = s.DesignationScriptSplitNameFormat;
        IsTranscriptViewerPageLineColumnVisible = Dto.Create(s.IsTranscriptViewerPageLineColumnVisible);
        IsTranscriptViewerTimecodeColumnVisible = Dto.Create(s.IsTranscriptViewerTimecodeColumnVisible);
        IsLinkDefaultSplitScreen = Dto.Create(s.IsLinkDefaultSplitScreen);
        IsWizardAutoUpdateEnabled = Dto.Create(s.IsWizardAutoUpdateEnabled);
        IsWizardBackupExistingEnabled = Dto.Create(s.IsWizardBackupExistingEnabled);
        TranscriptTextStyle = new StyleDto(s.TranscriptTextStyle);
        UseSplitScreenForDynamicLinks = Dto.Create(s.UseSplitScreenForDynamicLinks);
        DesignationEditorWaveformSettings = new WaveformSettingsDto(s.DesignationEditorWaveformSettings);
        TranscriptSyncherWaveformSettings = new WaveformSettingsDto(s.TranscriptSyncherWaveformSettings);
        ScrollingTextSettings = new ScrollingTextSettingsDto(s.ScrollingTextSettings);
        CueStep = Dto.Create(s.CueStep.TotalSeconds);
        ResumePlaybackAfterCueStep = Dto.Create(s.ResumePlaybackAfterCueStep);
        LinkPadding = Dto.Create(s.LinkPadding.TotalSeconds);
        AutoOpenDashboardWhenPresenting = Dto.Create(s.AutoOpenDashboardWhenPresenting);
        BlankScreenWhenPresentedDesignationCompletes = Dto.Create(s.BlankScreenWhenPresentedDesignationCompletes);
        PrefetchDelay = Dto.Create(s.PrefetchDelay.TotalSeconds);
        PrefetchDesignationMedia = Dto.Create(s.PrefetchDesignationMedia);
        OverlapHighlighterId = Dto.Create(s.OverlapHighlighterId);
        RemoveOverlapsHighlighterPriority = DataValue.Serialize(s.RemoveOverlapsHighlighterPriority);
        RemoveOverlapsBackupBeforeSaving = Dto.Create(s.RemoveOverlapsBackupBeforeSaving);
        RemoveOverlapsMethod = Dto.Create(s.RemoveOverlapsMethod);
        BeginPlaybackWhenPresenting = Dto.Create(s.BeginPlaybackWhenPresenting);
        TranscriptToolbarSettings = new ToolbarSettingsDto(s.TranscriptToolbarSettings);
        TranscriptUnsynchedTextStyle = new StyleDto(s.TranscriptUnsynchedTextStyle);
        EnableDocumentLinks = Dto.Create(s.EnableDocumentLinks);
        // Unlike the other durations, this interval is held as a TimeSpan rather than as seconds.
        TranscriptSyncherAutoSaveInterval = Dto.Create(s.TranscriptSyncherAutoSaveInterval);
        AllowOnTheFlyLinksWithShowMedia = Dto.Create(s.AllowOnTheFlyLinksWithShowMedia); 
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Applies the stored values onto destination in place. Each ValueDto is applied only when
    /// TryGetValue yields a value, and nested settings are copied into the destination's existing
    /// child objects rather than replacing them. The deepCopy flag is not consulted here.
    /// </summary>
    public override void CopyTo(DesignationSettings destination, bool deepCopy = false)
    {
        if (AllowOnTheFlyLinksWithShowMedia.TryGetValue(out var allowLinksWithShowMedia)) 
            destination.AllowOnTheFlyLinksWithShowMedia = allowLinksWithShowMedia;
        if (TranscriptSyncherAutoSaveInterval.TryGetValue(out var transcriptSyncherAutoSaveInterval)) 
            destination.TranscriptSyncherAutoSaveInterval = transcriptSyncherAutoSaveInterval;
        if (IsLinkDefaultSplitScreen.TryGetValue(out var isLinkDefaultSplitScreen)) 
            destination.IsLinkDefaultSplitScreen = isLinkDefaultSplitScreen;
        // The double holds seconds, as written by the constructor.
        if (PrefetchDelay.TryGetValue(out var prefetchDelay))
            destination.PrefetchDelay = TimeSpan.FromSeconds(prefetchDelay);
        if (PrefetchDesignationMedia.TryGetValue(out var prefetchDesignationMedia))
            destination.PrefetchDesignationMedia = prefetchDesignationMedia;
        if (BlankScreenWhenPresentedDesignationCompletes.TryGetValue(out var blankScreen))
            destination.BlankScreenWhenPresentedDesignationCompletes = blankScreen;
        if (AutoOpenDashboardWhenPresenting.TryGetValue(out var autoOpenDashboard))
            destination.AutoOpenDashboardWhenPresenting = autoOpenDashboard;
        if (LinkPadding.TryGetValue(out var linkPadding))
            destination.LinkPadding = TimeSpan.FromSeconds(linkPadding);
        if (CueStep.TryGetValue(out var cueStep))
            destination.CueStep = TimeSpan.FromSeconds(cueStep);
        if (ResumePlaybackAfterCueStep.TryGetValue(out var resumePlayback))
            destination.ResumePlaybackAfterCueStep = resumePlayback;
        
        // TryCreateEach builds settings objects from the highlighter DTOs, and the destination's
        // collection is replaced wholesale only when that succeeds.
        if (DefaultHighlighters.TryCreateEach(out var highlighters))
            destination.DefaultHighlighters.SetItems(highlighters);
        if (PauseIndicatorThreshold.TryGetValue(out var pauseIndicatorThreshold))
            destination.PauseIndicatorThreshold = TimeSpan.FromSeconds(pauseIndicatorThreshold);
        if (TuningPrerollTime.TryGetValue(out var tuningPrerollTime))
            destination.TuningPrerollTime = TimeSpan.FromSeconds(tuningPrerollTime);
        if (UseSplitScreenForDynamicLinks.TryGetValue(out var useSplitScreenForDynamicLinks))
            destination.UseSplitScreenForDynamicLinks = useSplitScreenForDynamicLinks;
        if (ShowTranscriptSearch.TryGetValue(out var showTranscriptSearch))
            destination.ShowTranscriptSearch = showTranscriptSearch;
        if (VideoSize.TryGetValue(out var videoSize))
            destination.VideoSize = videoSize;
        if (VideoPosition.TryGetValue(out var videoPosition))
            destination.VideoPosition = videoPosition;
        if (DesignationScriptSplitMethod.TryGetValue(out var splitMethod))
            destination.DesignationScriptSplitMethod = splitMethod;
        // Only null is skipped, so an empty string still overwrites the destination's format.
        if (DesignationScriptSplitNameFormat != null)
            destination.DesignationScriptSplitNameFormat = DesignationScriptSplitNameFormat;
        if (IsTranscriptViewerPageLineColumnVisible.TryGetValue(out var lineColumnVisible))
            destination.IsTranscriptViewerPageLineColumnVisible = lineColumnVisible;
        if (IsTranscriptViewerTimecodeColumnVisible.TryGetValue(out var timecodeColumnVisible))
            destination.IsTranscriptViewerTimecodeColumnVisible = timecodeColumnVisible;
        if (IsWizardAutoUpdateEnabled.TryGetValue(out var wizardAutoUpdateEnabled))
            destination.IsWizardAutoUpdateEnabled = wizardAutoUpdateEnabled;
        if (IsWizardBackupExistingEnabled.TryGetValue(out var wizardBackupExistingEnabled))
            destination.IsWizardBackupExistingEnabled = wizardBackupExistingEnabled;
            
        // The string is expected to be comma-separated numbers, such as "10,12,14".
        if (!string.IsNullOrEmpty(TranscriptTextSizes))
        {
            // All parsing finishes before SetItems runs, so one bad entry such as "10,x" throws
            // before anything is assigned and leaves the destination's sizes unchanged.
            try {
                // float.Parse uses the current culture and does not trim, so an entry that does
                // not parse throws and lands in the catch below.
                var sizes = TranscriptTextSizes.Split(',').SelectToArray<string, float>(float.Parse);
                destination.TranscriptTextSizes.SetItems(sizes.AsReadOnlyArray());
            }
            catch (Exception) {
                //Do Nothing
            }
        }
        if (OverlapHighlighterId.TryGetValue(out var overlapHighlighterId))
            destination.OverlapHighlighterId = overlapHighlighterId;
        if (RemoveOverlapsBackupBeforeSaving.TryGetValue(out var removeOverlapsBackupBeforeSaving))
            destination.RemoveOverlapsBackupBeforeSaving = removeOverlapsBackupBeforeSaving;
        if (RemoveOverlapsMethod.TryGetValue(out var removeOverlapsMethod))
            destination.RemoveOverlapsMethod = removeOverlapsMethod;
        if (BeginPlaybackWhenPresenting.TryGetValue(out var beginPlaybackWhenPresenting))
            destination.BeginPlaybackWhenPresenting = beginPlaybackWhenPresenting;

        // This mirrors the text-size handling but parses integers, and the result replaces the
        // destination's array instead of updating a collection.
        if (!string.IsNullOrEmpty(RemoveOverlapsHighlighterPriority)) 
        {
            try {
                // A single bad entry, as in "3,a,1", throws here and leaves the previous priority
                // order in place.
                var priorities = RemoveOverlapsHighlighterPriority.Split(',').SelectToArray<string, int>(int.Parse);
                destination.RemoveOverlapsHighlighterPriority = priorities.AsReadOnlyArray();
            }
            catch (Exception) {
                //Do Nothing
            }
        }
        if (EnableDocumentLinks.TryGetValue(out var enableDocumentLinks))
            destination.EnableDocumentLinks = enableDocumentLinks;
        
        // The null-conditional calls skip sections that are absent in the stored data, which
        // leaves those destination sub-settings untouched.
        ScrollingTextSettings?.CopyTo(destination.ScrollingTextSettings);
        TranscriptTextStyle?.CopyTo(destination.TranscriptTextStyle);    
        TranscriptUnsynchedTextStyle?.CopyTo(destination.TranscriptUnsynchedTextStyle);    
        TranscriptSyncherWaveformSettings?.CopyTo(destination.TranscriptSyncherWaveformSettings);
        DesignationEditorWaveformSettings?.CopyTo(destination.DesignationEditorWaveformSettings);
        TranscriptToolbarSettings?.CopyTo(destination.TranscriptToolbarSettings);
    }
    #endregion
    
    #region Properties

    /// <summary>
    /// Each array element is written as a Highlighter element.
    /// </summary>
    [XmlArrayItem("Highlighter")]
    public HighlighterSettingsDto[] DefaultHighlighters { get; set; }
    public ValueDto<double> PauseIndicatorThreshold { get; set; }
    public ValueDto<bool> IsLinkDefaultSplitScreen { get; set; }
    public ValueDto<bool> ShowTranscriptSearch { get; set; }
    public ValueDto<double> TuningPrerollTime { get; set; }
    public StyleDto TranscriptTextStyle { get; set; }
    public ValueDto<double> CueStep { get; set; }
    public ValueDto<bool> ResumePlaybackAfterCueStep { get; set; }
    public ValueDto<double> LinkPadding { get; set; }
    public ValueDto<bool> IsTranscriptViewerTimecodeColumnVisible { get; set; }
    public ValueDto<bool> IsTranscriptViewerPageLineColumnVisible { get; set; }
    public ValueDto<bool> IsWizardAutoUpdateEnabled { get; set; }
    public ValueDto<bool> IsWizardBackupExistingEnabled { get; set; }
    public ValueDto<bool> UseSplitScreenForDynamicLinks { get; set; }
    public ValueDto<ScriptSplitMethod> DesignationScriptSplitMethod { get; set; }
    public string DesignationScriptSplitNameFormat { get; set; }
    /// <summary>
    /// This is a comma-separated list of floats produced by the constructor and parsed by CopyTo.
    /// </summary>
    public string TranscriptTextSizes { get; set; }
    /// <summary>
    /// This is a comma-separated list of integers produced by the constructor and parsed by CopyTo.
    /// </summary>
    public string RemoveOverlapsHighlighterPriority { get; set; }
    public ValueDto<int> OverlapHighlighterId { get; set; }
    public ValueDto<bool> RemoveOverlapsBackupBeforeSaving { get; set; }
    public ValueDto<RemoveDesignationOverlapsMethod> RemoveOverlapsMethod { get; set; }
    public WaveformSettingsDto TranscriptSyncherWaveformSettings { get; set; }
    public WaveformSettingsDto DesignationEditorWaveformSettings { get; set; }
    public ScrollingTextSettingsDto ScrollingTextSettings { get; set;  }
    public ValueDto<VideoSizePreset> VideoSize { get; set; }
    public ValueDto<VideoPositionPreset> VideoPosition { get; set; }
    public ValueDto<bool> AutoOpenDashboardWhenPresenting { get; set; }
    public ValueDto<bool> BlankScreenWhenPresentedDesignationCompletes { get; set; }
    public ValueDto<bool> BeginPlaybackWhenPresenting { get; set; }
    public ValueDto<double> PrefetchDelay { get; set; }
    public ValueDto<bool> PrefetchDesignationMedia { get; set; }
    public StyleDto TranscriptUnsynchedTextStyle { get; set; }
    public ToolbarSettingsDto TranscriptToolbarSettings { get; set; }
    public ValueDto<bool> EnableDocumentLinks { get; set; }
    public ValueDto<TimeSpan> TranscriptSyncherAutoSaveInterval { get; set; }
    public ValueDto<bool> AllowOnTheFlyLinksWithShowMedia { get; set; }
    
    public string DepoRunSplitNameFormat { get; set; }
    public ValueDto<ScriptSplitMethod> DepoRunSplitMethod { get; set; }
    
    #endregion
}
