/*
 * Converts presentation settings to and from a form that XmlSerializer can write and read. The
 * settings constructor snapshots a PresentationSettings object into wrapper properties: scalars go
 * through Create, and nested groups go through their own DTO types. CopyTo later overlays whatever
 * the DTO holds onto an existing PresentationSettings instance. It assigns only values that are
 * present, so a DTO read from XML with elements missing leaves the matching destination settings
 * as they were. Time spans are stored as whole milliseconds, and color presets are stored as
 * name/value pairs whose name is the array index.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// Serializes the type under the XML type name PresentationSettings instead of the class name.
/// </summary>
[XmlType("PresentationSettings")]
public class PresentationSettingsDto : DataTransferObject<PresentationSettings>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to create instances while reading. Every
    /// property starts null and is filled only from elements present in the XML.
    /// </summary>
    public PresentationSettingsDto()
    {
    }

    /// <summary>
    /// Captures each setting the DTO carries from s, which must be non-null because its members are
    /// read directly. The toolbar, waveform, transcript, status bar and border-style groups are
    /// always wrapped, while the optional indicator styles, tool settings and transition are
    /// wrapped only when s has them.
    /// </summary>
    public PresentationSettingsDto(PresentationSettings s)
    {
        Aspect                      = Create(s.Aspect);
        AspectOptions               = ValueOptionDto.CreateEach<Aspect>(s.AspectOptions);
        PresentationToolbarSettings = new ToolbarSettingsDto(s.PresentationToolbarSettings);
        ViewerToolbarSettings       = new ToolbarSettingsDto(s.ViewerToolbarSettings);
        AutoPrefetchMedia = Create(s.AutoPrefetchMedia);
        IsPerDisplayDpiScalingEnabled = Create(s.IsPerDisplayDpiScalingEnabled);
        UseDoubleClickToEraseAnnotations = Create(s.UseDoubleClickToEraseAnnotations);
        IsToolRequiredToDoubleClickToErase = Create(s.IsToolRequiredToDoubleClickToErase);
        AutoAddPresentedMediaToTargetNotebook = Create(s.AutoAddPresentedMediaToTargetNotebook);

        CaptureVerticalResolution      = Create(s.CaptureVerticalResolution);
        MediaPrefetchCacheCount        = Create(s.MediaPrefetchCacheCount);
        // The cast truncates the fraction when the time span is stored as int milliseconds. For
        // example, a 2.5 s timeout becomes 2500 and 1.0004 s becomes 1000. CopyTo turns the number
        // back with TimeSpan.FromMilliseconds.
        MediaTimeoutMilliseconds       = Create((int)s.MediaTimeout.TotalMilliseconds);
        MediaPrefetchDelayMilliseconds = Create((int)s.MediaPrefetchDelay.TotalMilliseconds);
        RenderQuality                  = Create(s.RenderQuality);
        HitTolerance                   = Create(s.HitTolerance);
        MediaHeight                    = Create(s.MediaHeight);
        CanvasHeight                   = Create(s.CanvasHeight);
        MinVerticalResolution          = Create(s.MinVerticalResolution);
        MaxVerticalResolution          = Create(s.MaxVerticalResolution);
        MediaMaxPixelCount             = Create(s.MediaMaxPixelCount);
        RoundedShapeSegments           = Create(s.RoundedShapeSegments);
        VertexEditingThreshold         = Create(s.VertexEditingThreshold);
        SuppressErrorsWhenPresenting   = Create(s.SuppressErrorsWhenPresenting);
        ResolutionChangeThreshold      = Create(s.ResolutionChangeThreshold);
        // A null display list stays null here rather than becoming an empty array.
        RecentDisplays                 = s.RecentDisplays?.SelectToArray(b => new PresentationDisplayInfoDto(b));
        SplitScreenGap                 = Create(s.SplitScreenGap);
        ScrollingPageGap               = Create(s.ScrollingPageGap);
        NudgeDegrees                   = Create(s.NudgeDegrees);
        UndoLimit                      = Create(s.UndoLimit);
        ConfirmWhenClosingPresentation = Create(s.ConfirmWhenClosingPresentation);

        ReduceBackgroundIndicatorIntensity = Create(s.ReduceBackgroundIndicatorIntensity);
        IsPaneContentLockedOnSave          = Create(s.IsPaneContentLockedOnSave);
        PublishRestrictions                = Create(s.PublishRestrictions);

        PresentationWaveformSettings = new WaveformSettingsDto(s.PresentationWaveformSettings);
        ViewerWaveformSettings       = new WaveformSettingsDto(s.ViewerWaveformSettings);
        TranscriptTextSettings       = new ScrollingTextSettingsDto(s.TranscriptTextSettings);
        StatusBarSettings            = new PresentationStatusBarSettingsDto(s.StatusBarSettings);
        PresentationBorderStyle = new StyleDto(s.PresentationBorderStyle);

        // The optional styles are wrapped only when present; otherwise the DTO property stays
        // null.
        if (s.HoverIndicatorStyle is not null)
            HoverIndicatorStyle = new StyleDto(s.HoverIndicatorStyle);

        if (s.SelectionIndicatorStyle is not null)
            SelectionIndicatorStyle = new StyleDto(s.SelectionIndicatorStyle);

        if (s.SelectionIndicatorExtentStyle is not null)
            SelectionIndicatorExtentStyle = new StyleDto(s.SelectionIndicatorExtentStyle);

        if (s.ActivePaneBackgroundStyle is not null)
            ActivePaneBackgroundStyle = new StyleDto(s.ActivePaneBackgroundStyle);

        if (s.ToolSettings is not null)
            ToolSettings = new PresentationToolSettingsDto(s.ToolSettings);

        if (s.Transition is not null)
            Transition = new TransitionDto(s.Transition);

        // The lambda maps each option's transition and keeps a null transition as null instead of
        // passing it to the TransitionDto constructor.
        TransitionOptions =
            OptionDto.CreateEach<Transition, TransitionDto>(s.TransitionOptions, t => t is null ? null : new TransitionDto(t));

        IsHotkeyRequiredForScrolling = Create(s.IsHotkeyRequiredForScrolling);
        
        // Each preset becomes a named option whose name is its index as text, so the third color
        // gets the name "2". CopyTo parses that name to put the color back in the same slot.
        if (s.ColorPresets is not null)
        {
            ColorPresets = new ValueOptionDto<Color>[s.ColorPresets.Length];
            for (int i = 0; i < s.ColorPresets.Length; i++)
                ColorPresets[i] = new ValueOptionDto<Color>(i.ToString(), s.ColorPresets[i]);
        }
    }

    /// <summary>
    /// Applies only the settings this DTO holds and leaves the rest of destination unchanged.
    /// Scalars are assigned when present, and nested groups are copied into destination's existing
    /// sub-objects rather than replaced. Only the selection extent style receives the caller's
    /// deepCopy flag.
    /// </summary>
    public override void CopyTo(PresentationSettings destination, bool deepCopy = false)
    {
        // The border style is copied into destination's existing style object, always as a deep
        // copy, instead of replacing the reference destination holds.
        if (PresentationBorderStyle.TryCreate(out var presentationBorderStyle))
            presentationBorderStyle.CopyTo(destination.PresentationBorderStyle, true);

        // When the displays can be created, destination gets the newly built collection in place
        // of its previous one.
        if (RecentDisplays.TryCreateEach(out IReadOnlyArray<PresentationDisplayInfo> recentDisplays))
            destination.RecentDisplays = recentDisplays;

        if (ReduceBackgroundIndicatorIntensity.TryGetValue(out var reduceBackgroundIndicatorIntensity))
            destination.ReduceBackgroundIndicatorIntensity = reduceBackgroundIndicatorIntensity;

        // Aspect is assigned here, before the aspect options further down, so the lambdas used
        // there act on the aspect from this DTO.
        if (Aspect.TryGetValue(out var aspect))
            destination.Aspect = aspect;

        if (ConfirmWhenClosingPresentation.TryGetValue(out var confirmWhenClosingPresentation))
            destination.ConfirmWhenClosingPresentation = confirmWhenClosingPresentation;

        if (IsPaneContentLockedOnSave.TryGetValue(out var isPaneContentLockedOnSave))
            destination.IsPaneContentLockedOnSave = isPaneContentLockedOnSave;

        if (PublishRestrictions.TryGetValue(out var publishRestrictions))
            destination.PublishRestrictions = publishRestrictions;

        if (AutoAddPresentedMediaToTargetNotebook.TryGetValue(out var autoAddPresentedMediaToTargetNotebook))
            destination.AutoAddPresentedMediaToTargetNotebook = autoAddPresentedMediaToTargetNotebook;

        if (Transition.TryCreate(out var transition))
            destination.Transition = transition;

        // Replaces the items of destination's existing option collection instead of assigning a
        // new collection.
        if (TransitionOptions.TryCreateEach(out IReadOnlyArray<Option<Transition>> transitionOptions))
            destination.TransitionOptions.SetItems(transitionOptions);

        // These settings check the wrapper for null and read Value directly. A null wrapper leaves
        // the destination value as it was.
        if (AutoPrefetchMedia != null)
            destination.AutoPrefetchMedia = AutoPrefetchMedia.Value;

        if (IsPerDisplayDpiScalingEnabled != null)
            destination.IsPerDisplayDpiScalingEnabled = IsPerDisplayDpiScalingEnabled.Value;

        if (RenderQuality != null)
            destination.RenderQuality = RenderQuality.Value;

        if (MediaHeight != null)
            destination.MediaHeight = MediaHeight.Value;

        if (CanvasHeight != null)
            destination.CanvasHeight = CanvasHeight.Value;

        if (MinVerticalResolution != null)
            destination.MinVerticalResolution = MinVerticalResolution.Value;

        if (MaxVerticalResolution != null)
            destination.MaxVerticalResolution = MaxVerticalResolution.Value;

        if (MediaMaxPixelCount != null)
            destination.MediaMaxPixelCount = MediaMaxPixelCount.Value;

        if (ResolutionChangeThreshold.TryGetValue(out var resolutionChangeThreshold))
            destination.ResolutionChangeThreshold = resolutionChangeThreshold;

        if (HitTolerance != null)
            destination.HitTolerance = HitTolerance.Value;

        if (RoundedShapeSegments != null)
            destination.RoundedShapeSegments = RoundedShapeSegments.Value;

        if (VertexEditingThreshold != null)
            destination.VertexEditingThreshold = VertexEditingThreshold.Value;

        if (MediaPrefetchCacheCount != null)
            destination.MediaPrefetchCacheCount = MediaPrefetchCacheCount.Value;

        // Milliseconds are turned back into a TimeSpan, so 2500 gives 2.5 seconds.
        if (MediaPrefetchDelayMilliseconds != null)
            destination.MediaPrefetchDelay = TimeSpan.FromMilliseconds(MediaPrefetchDelayMilliseconds.Value);

        if (MediaTimeoutMilliseconds != null)
            destination.MediaTimeout = TimeSpan.FromMilliseconds(MediaTimeoutMilliseconds.Value);

        // The hover, selection and active-pane styles replace destination's references with newly
        // created styles.
        if (HoverIndicatorStyle.TryCreate(out var hoverIndicatorStyle))
            destination.HoverIndicatorStyle = hoverIndicatorStyle;

        if (SelectionIndicatorStyle.TryCreate(out var selectionIndicatorStyle))
            destination.SelectionIndicatorStyle = selectionIndicatorStyle;

        // Unlike the styles around it, the extent style is copied into destination's existing
        // object and passes on the caller's deepCopy flag.
        if (SelectionIndicatorExtentStyle.TryCreate(out var selectionIndicatorExtentStyle))
            selectionIndicatorExtentStyle.CopyTo(destination.SelectionIndicatorExtentStyle, deepCopy);

        if (ActivePaneBackgroundStyle.TryCreate(out var activePaneBackgroundStyle))
            destination.ActivePaneBackgroundStyle = activePaneBackgroundStyle;

        // A preset is written only when its name parses as an integer that IsBetween accepts for
        // destination's array and its color can be created; every other entry is skipped. When
        // destination has no preset array, the upper bound falls back to -1.
        if (ColorPresets is not null)
        {
            foreach (var c in ColorPresets)
                if (int.TryParse(c.Name, out int index) && index.IsBetween(0, destination.ColorPresets?.Length ?? -1))
                    if (c.TryCreate(out var color))
                        destination.ColorPresets[index] = color.Value;
        }

        // Nested groups are copied only when present in the DTO; a null group leaves destination's
        // matching sub-settings as they are.
        PresentationWaveformSettings?.CopyTo(destination.PresentationWaveformSettings);
        ViewerWaveformSettings?.CopyTo(destination.ViewerWaveformSettings);

        PresentationToolbarSettings?.CopyTo(destination.PresentationToolbarSettings);
        ViewerToolbarSettings?.CopyTo(destination.ViewerToolbarSettings);

        // Rebuilds destination's aspect options when the DTO's options can be created. One lambda
        // assigns destination.Aspect and the other compares an option against it with
        // IsEquivalent, and both act on the value already applied above.
        if (ValueOptionDto.TryCreateEach<Aspect>(
            AspectOptions, out var opts,
            v => destination.Aspect = v,
            v => destination.Aspect.IsEquivalent(v)))
                destination.AspectOptions.SetOptions(opts);

        if (UseDoubleClickToEraseAnnotations.TryGetValue(out var useDoubleClickToEraseAnnotations))
            destination.UseDoubleClickToEraseAnnotations = useDoubleClickToEraseAnnotations;

        if (IsToolRequiredToDoubleClickToErase.TryGetValue(out var isToolRequiredToDoubleClickToErase))
            destination.IsToolRequiredToDoubleClickToErase = isToolRequiredToDoubleClickToErase;

        if (SplitScreenGap.TryGetValue(out var splitScreenGap))
            destination.SplitScreenGap = splitScreenGap;

        if (ScrollingPageGap.TryGetValue(out var scrollingPageGap))
            destination.ScrollingPageGap = scrollingPageGap;

        if (NudgeDegrees.TryGetValue(out var nudgeDegrees))
            destination.NudgeDegrees = nudgeDegrees;

        if (UndoLimit.TryGetValue(out var undoLimit))
            destination.UndoLimit = undoLimit;

        if (SuppressErrorsWhenPresenting.TryGetValue(out var suppressErrorsWhenPresenting))
            destination.SuppressErrorsWhenPresenting = suppressErrorsWhenPresenting;

        if (CaptureVerticalResolution.TryGetValue(out var captureVerticalResolution))
            destination.CaptureVerticalResolution = captureVerticalResolution;

        if (IsHotkeyRequiredForScrolling.TryGetValue(out var isHotkeyRequiredForScrolling))
            destination.IsHotkeyRequiredForScrolling = isHotkeyRequiredForScrolling;

        // As with the groups above, a missing tool, transcript or status bar group keeps
        // destination's current values.
        ToolSettings?.CopyTo(destination.ToolSettings);
        TranscriptTextSettings?.CopyTo(destination.TranscriptTextSettings);
        StatusBarSettings?.CopyTo(destination.StatusBarSettings);
    }

    /// <summary>
    /// A ValueDto wrapper left null marks a setting as absent. For the fields CopyTo tests against
    /// null, this is how a missing setting differs from a stored false or 0.
    /// </summary>
    public ValueDto<Aspect> Aspect { get; set; }
    public ValueDto<PublishRestrictions> PublishRestrictions { get; set; }

    public ValueDto<bool> IsToolbarVisible { get; set; }
    public ValueDto<bool> IsStatusVisible { get; set; }
    public ValueDto<bool> IsToolbarFloating { get; set; }
    public ValueDto<Side> ToolbarPosition { get; set; }
    public ValueDto<bool> AutoPrefetchMedia { get; set; }
    public ValueDto<bool> IsPerDisplayDpiScalingEnabled { get; set; }
    public ValueDto<bool> AutoAddPresentedMediaToTargetNotebook { get; set; }

    public StyleDto HoverIndicatorStyle     { get; set; }
    public StyleDto SelectionIndicatorStyle { get; set; }

    public StyleDto SelectionIndicatorExtentStyle { get; set; }

    public StyleDto ActivePaneBackgroundStyle     { get; set; }
    public ValueDto<bool> IsPaneContentLockedOnSave { get; set; }

    public ValueDto<bool> UseDoubleClickToEraseAnnotations { get; set; }
    public ValueDto<bool> IsToolRequiredToDoubleClickToErase   { get; set; }
    public ValueDto<bool> ReduceBackgroundIndicatorIntensity   { get; set; }

    public ValueDto<bool> IsHotkeyRequiredForScrolling { get; set; }

    public TransitionDto Transition { get; set; }

    public ValueDto<float> SplitScreenGap   { get; set; }
    public ValueDto<float> ScrollingPageGap { get; set; }

    public ValueDto<float> NudgeDegrees { get; set; }

    public ValueDto<float> RenderQuality { get; set; }
    public ValueDto<float> MediaHeight   { get; set; }
    public ValueDto<float> CanvasHeight  { get; set; }
    public ValueDto<float> HitTolerance  { get; set; }

    public ValueDto<int> MinVerticalResolution { get; set; }
    public ValueDto<int> MaxVerticalResolution { get; set; }
    public ValueDto<int> MediaMaxPixelCount    { get; set; }

    public ValueDto<Tolerance> ResolutionChangeThreshold { get; set; }

    public ValueDto<int> MediaTimeoutMilliseconds       { get; set; }
    public ValueDto<int> MediaPrefetchDelayMilliseconds { get; set; }
    public ValueDto<int> MediaPrefetchCacheCount        { get; set; }

    public ValueDto<int> RoundedShapeSegments   { get; set; }
    public ValueDto<int> VertexEditingThreshold { get; set; }

    public ValueDto<int> UndoLimit { get; set; }
    public ValueDto<bool> SuppressErrorsWhenPresenting { get; set; }
    public ValueDto<bool> ConfirmWhenClosingPresentation { get; set; }
    public ValueDto<int> CaptureVerticalResolution { get; set; }

    public PresentationDisplayInfoDto[]      RecentDisplays            { get; set; }
    public PresentationToolSettingsDto       ToolSettings              { get; set; }
    public ScrollingTextSettingsDto TranscriptTextSettings { get; set; }

    /// <summary>
    /// XmlArrayItem names the array elements, so presets, aspect options and transition options
    /// appear as ColorPreset, AspectOption and TransitionOption elements.
    /// </summary>
    [XmlArrayItem("ColorPreset")] public ValueOptionDto<Color>[] ColorPresets { get; set; }
    [XmlArrayItem("AspectOption")]      public ValueOptionDto<Aspect>[]   AspectOptions      { get; set; }
    [XmlArrayItem("TransitionOption")]  public OptionDto<TransitionDto>[] TransitionOptions  { get; set; }
    public WaveformSettingsDto PresentationWaveformSettings { get; set; }
    public WaveformSettingsDto ViewerWaveformSettings       { get; set; }
    public ToolbarSettingsDto PresentationToolbarSettings  { get; set; }
    public ToolbarSettingsDto ViewerToolbarSettings        { get; set; }
    public StyleDto           PresentationBorderStyle      { get; set; }
    public PresentationStatusBarSettingsDto StatusBarSettings { get; set; }

    public ValueDto<bool>                  ShowRemainingDepoRunTimeInStatusBar { get; set; }
    public ValueDto<StatusBarPosition> StatusBarPosition               { get; set; }
    public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTimeInStatusBar        { get; set; }
    public StyleDto                        StatusBarTextStyle                  { get; set; }
    public ValueDto<bool>                  StatusBarShowID                     { get; set; }
    public ValueDto<bool>                  StatusBarShowMilliseconds           { get; set; }
}
