/*
 * Builds export DTOs from repository records, fills a deposition DTO's name, date and id through a
 * transcript toolkit prompt, and migrates a stored settings DTO to the current layout. A script
 * export first loads the script's scenes. CreateScriptDto then builds, in order, the shared
 * treatments, the clip records, the scene DTOs and the highlighters, because clip records and
 * scenes both look up entries in the treatment array. Treatment DTOs are read from a saved file
 * or, for some clips, built from the clip itself. ApplyUpgrades compares the settings' stored
 * version against ascending thresholds and applies every migration block whose threshold is above
 * that version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Utils;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Dto;

/// <summary>
/// Stateless extension helpers: every method writes into the DTO it is given, and nothing is shared
/// between calls.
/// </summary>
public static class DtoHelper
{
    #region Public methods

    /// <summary>
    /// Fills a script export with one script DTO and, when transcripts are requested, one
    /// deposition DTO for each distinct grandparent of a designation attached to a scene. Scenes
    /// whose attachment is not a Designation, or that lack a parent chain, produce null and are
    /// dropped.
    /// </summary>
    public static async Task Load(this ScriptExportDto dto, IScriptRecord source,
        bool includeAnnotations, bool includeTranscripts,
        IRepositoryReadContext repo, IReadOnlyList<Highlighter> highlighters, IFileManager fileManager)
    {
        // load script children (scenes)
        await source.LoadChildren(repo);
        // These scenes are used only to find depositions; CreateScriptDto loads and filters the
        // children again itself.
        var scenes = source.Children.ReadOnly.OfType<ISceneRecord>().ToReadOnly();

        // add script dto
        dto.Scripts = new[] { await CreateScriptDto(source, includeAnnotations, repo, highlighters) };

        // When transcripts are excluded, Depositions is left exactly as it was.
        if (includeTranscripts)
        {
            // get all the depos that are attached to designations
            var depos = scenes.Select(s => (s.Attachment as Designation)?.Parent?.Parent).WhereNotNull()
                .DistinctByEquivalence()
                .ToReadOnly();

            // add each depo dto
            dto.Depositions = new DepositionDto[depos.Count];
            for (int i = 0; i < depos.Count; i++)
            {
                // Each deposition DTO is awaited before the next one starts, so creations run one
                // at a time.
                dto.Depositions[i] = await DepositionDto.Create(depos[i], repo, fileManager);
            }
        }
    }

    /// <summary>
    /// Fills a clip record DTO from a Clip or Designation. The treatments array is passed on only
    /// so that link DTOs can refer to treatments, and it is whatever ScriptDto.Treatments holds,
    /// which stays unset when annotations are excluded.
    /// </summary>
    public static async Task Load(this ClipRecordDto dto, IClipRecord source,
        SceneTreatmentDto[] treatments, IRepositoryReadContext repo)
    {
        dto.AutoId = source.AutoId;
        dto.Name = source.Name;
        dto.L1MediaId = source.Parent?.Parent?.Barcode;
        // Dates use the "G" general date/long time pattern of the current culture; a missing
        // ModifiedOn becomes an empty string.
        dto.ModifiedOn = source.ModifiedOn?.ToString("G") ?? string.Empty;
        // ModifiedBy and CreatedBy are always written as empty strings.
        dto.ModifiedBy = "";
        dto.CreatedOn = source.CreatedOn.ToString("G");
        dto.CreatedBy = "";
        dto.AdmittedOn = source.AdmittedOn?.ToString("G") ?? string.Empty;
        // A record without a limit gets highlighter id 0.
        dto.HighlighterId = source.Limit?.HighlighterId ?? 0;
        // The yes/no flags come from the record's runtime type: NoScene is yes only for a Clip,
        // and HasText is yes only for a Designation.
        dto.NoScene = (source is Clip).ToYesNo();
        // Non-designations and designations without attributes both report false.ToYesNo().
        dto.ScrollText = (source as Designation)?.Attributes?.ScrollText.ToYesNo() ?? false.ToYesNo();
        dto.IsVideoHidden = (source as Designation)?.Attributes?.HideVideo.ToYesNo() ?? false.ToYesNo();
        dto.HasText = (source is Designation).ToYesNo();
        // Designations, and clips without a parent, start with VideoId 0; the limit block below
        // may then fill it in.
        dto.VideoId = (source as Clip)?.Parent?.BarcodeId ?? 0;

        // set properties from limit
        var limit = source.Limit;
        // The time range is read up front, but start and stop times are set only when a limit
        // exists.
        var timeRange = source.TimeRange;
        if (limit != null)
        {
            dto.LastPgLn = limit.LastPgLn;
            dto.FirstPgLn = limit.FirstPgLn;
            dto.StopTuned = limit.IsStopTuned.ToYesNo();
            dto.StartTuned = limit.IsStartTuned.ToYesNo();
            // Times are stored as fractional seconds; for example, a range from 1:05.5 to 1:10
            // gives 65.5 and 70.
            dto.StartTime = timeRange.Begin.TotalSeconds;
            dto.StopTime = timeRange.End.TotalSeconds;
            // The segment barcode is only a fallback, so a clip's own parent barcode takes
            // priority over the limit's value.
            if (dto.VideoId == 0)
                dto.VideoId = limit.SegmentBarcodeId;
        }

        // MediaId is the record's own barcode, while L1MediaId is its grandparent's barcode.
        dto.MediaId = source.Barcode;

        // set properties from designation
        if (source is Designation designation)
        {
            // Transcript lines are taken before the children are loaded; Links needs the children,
            // so LoadChildren must run before it.
            var lines = designation.GetDesignationLines();
            dto.TranscriptLines = lines
                .SelectToArray(l => new TranscriptLineDto(l));
            await designation.LoadChildren(repo);
            // Only designations get Links; for plain clips the property is not touched.
            dto.Links = designation.Children.SelectToArray(l => new LinkDto(l, treatments));
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task so it matches the other async Load
    /// overloads; includeSubnotebooks is passed to every NotebookDto.
    /// </summary>
    public static Task Load(this NotebookExportDto dto, IReadOnlyArray<Notebook> source, bool includeSubnotebooks)
    {
        dto.Notebooks = source.SelectToArray(s => new NotebookDto(s, includeSubnotebooks));
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Name the depo using the user-entered name or by prompting the user
    /// </summary>
    /// <returns>false if the user cancels</returns>
    public static async Task<bool> TryEnsureNameDateAndId(
        this DepositionDto dto, Deposition depo, ITranscriptToolkit tk)
    {
        // A null DTO, a null deposition or a missing transcript returns false before any prompt,
        // and nothing is changed.
        var transcript = depo?.Transcript;
        if (dto == null || depo == null || transcript == null)
            return false;

        // is non-depo transcript flag
        var isNdt = dto.IsNonDepoTranscript == true.ToYesNo() ||
                    (depo.Attributes?.IsNonDepoTranscript ??
                     (dto.DepoFirstName == null && dto.DepoLastName != null));

        // get transcript info
        var info = await tk.GetTranscriptInfo(dto.DepoFirstName, dto.DepoLastName,
            transcript?.Date,
            depo.Id, isNonDepoTranscript: isNdt, transcriptPath: depo.RegisteredFrom,
            linesPerPage: transcript.LinesPerPage);
        if (!info.HasValue)
            return false;

        // save transcript info in dto
        transcript.Date = info.Value.Date;
        dto.Date = info.Value.Date.ToTranscriptDateString();
        dto.Time = info.Value.Date.ToTranscriptTimeString();
        // For a non-depo transcript, the single transcript name becomes the deponent and is stored
        // in DepoLastName; DepoFirstName is left unchanged. The flag is set through GetAttributes,
        // whereas the other branch clears it only when Attributes already exists and the flag is
        // set.
        if (info.Value.IsNonDepoTranscript)
        {
            transcript.Deponent = info.HasValue ? info.Value.TranscriptName : null;
            depo.GetAttributes().IsNonDepoTranscript = true;
            dto.DepoLastName = (info.HasValue ? info.Value.TranscriptName : null) ?? string.Empty;
        }
        else
        {
            // For a deposition, the deponent is the joined first and last names, and both DTO name
            // fields get the separate parts, with null turned into an empty string.
            transcript.Deponent = TranscriptToolkit.JoinName(
                info.HasValue ? info.Value.DeponentFirstName : null,
                info.HasValue ? info.Value.DeponentLastName : null);
            if (depo.Attributes?.IsNonDepoTranscript ?? false)
                depo.Attributes.IsNonDepoTranscript = false;
            dto.DepoFirstName = (info.HasValue ? info.Value.DeponentFirstName : null) ?? string.Empty;
            dto.DepoLastName = (info.HasValue ? info.Value.DeponentLastName : null) ?? string.Empty;
        }

        // update depo name 
        var idProvided = !string.IsNullOrWhiteSpace(depo.Id);
        var nameProvided = !string.IsNullOrWhiteSpace(depo.Name);
        // With no id, or when the user changed the info, a default name is generated and copied
        // into both the id and the DTO's MediaId. Otherwise the existing id is kept and is used as
        // the name only when the name is blank; DTO MediaId is updated only in the first case.
        if (!idProvided || info.Value.IsModified)
        {
            // build our own id and name
            depo.SetDefaultName();
            depo.Id = depo.Name;
            dto.MediaId = depo.Id ?? string.Empty;
        }
        else if (!nameProvided)
        {
            // assign custom id as name
            depo.Name = depo.Id;
        }

        // update transcript filename so it aligns with the depo name
        transcript.SetDefaultFilename();

        return true;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Builds one script DTO. Only scenes whose attachment is a clip record contribute clip
    /// records; other scenes still get SceneDtos. Children of every clip are loaded before
    /// treatments are collected, because link children supply part of the treatments.
    /// </summary>
    private static async Task<ScriptDto> CreateScriptDto(IScriptRecord source,
        bool includeAnnotations,
        IRepositoryReadContext repo, IReadOnlyList<Highlighter> highlighters)
    {
        // load children (scene records)
        await source.LoadChildren(repo);
        var scenes = source.Children.ReadOnly.OfType<ISceneRecord>().ToReadOnly();

        // make array of clips attached to scenes 
        var clips = scenes.SelectToReadOnlyWhereNotNull(s => s.Attachment as IClipRecord);
        // Designations are the subset used for link treatments and for highlighter ids.
        var designations = clips.OfType<Designation>().ToReadOnly();

        // load children of clips and designations
        foreach (var clip in clips)
            await clip.LoadChildren(repo);

        // create empty dto 
        var dto = new ScriptDto();

        // add treatments
        if (includeAnnotations)
        {
            // Treatments are the shared annotations of each scene's annotation attachment, plus
            // those of the attachments of designation children. They are de-duplicated by
            // equivalence and kept only when a treatment file exists.
            var sceneTreatments = scenes.SelectMany(s =>
                (s.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ??
                ReadOnlyArray<IAnnotationRecord>.Empty);

            var clipTreatments = designations.SelectMany(d =>
                d.Children.SelectMany(c =>
                    (c.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ??
                    ReadOnlyArray<IAnnotationRecord>.Empty));

            var treatments = sceneTreatments.Concat(clipTreatments)
                .DistinctByEquivalence()
                .Where(a => a.HasTreatmentFile)
                .ToReadOnly();
            // Each treatment DTO is built by CreateTreatmentDto, which throws when a required
            // saved file is missing, so one missing file fails the whole script.
            dto.Treatments = new SceneTreatmentDto[treatments.Count];
            for (int i = 0; i < treatments.Count; i++)
                dto.Treatments[i] = CreateSceneTreatmentDto(treatments[i]);
        }

        // add clips
        dto.ClipRecords = new ClipRecordDto[clips.Count];
        for (int i = 0; i < clips.Count; i++)
        {
            var clipDto = new ClipRecordDto();
            // Clip records are built after Treatments so their links can resolve against that
            // array.
            await clipDto.Load(clips[i], dto.Treatments, repo);
            dto.ClipRecords[i] = clipDto;
        }

        // add script properties
        dto.Name = source.Name;
        dto.MediaId = source.Id;

        // add script scenes
        dto.Scenes = scenes.SelectToArray(
            s => new SceneDto(s, dto.Treatments, dto.ClipRecords));

        // add highlighters
        var highlighterIds = designations.Select(d => d.Limit?.HighlighterId)
            .WhereHasValue()
            .Distinct()
            .OrderBy(h => h)
            .ToList();
        var highlighterDtos = highlighters
            .Where(h => highlighterIds.Contains(h.Id))
            .Select(h => new DesignationHighlighterDto(h))
            .ToArray();
        dto.Highlighters = highlighterDtos;

        return dto;
    }

    #endregion

    #region Treatment DTO methods

    /// <summary>
    /// Wraps the treatment content with the record's own id, flags (as int), display order and
    /// barcode.
    /// </summary>
    private static SceneTreatmentDto CreateSceneTreatmentDto(IAnnotationRecord source)
    {
        var dto = new SceneTreatmentDto
        {
            AutoId = source.AutoId,
            Treatment = CreateTreatmentDto(source),
            Flags = (int)source.Flags,
            DisplayOrder = source.DisplayOrder,
            MediaId = source.Barcode
        };
        return dto;
    }

    /// <summary>
    ///     Creates a dto based on an annotation stored in the database.
    /// </summary>
    public static TreatmentDto CreateTreatmentDto(IAnnotationRecord source)
    {
        TreatmentDto dto = null;

        // first try: read and create dto from media file 
        if (!source.TryFindExistingMediaPath(out string path, source.DataContext))
        {
            // second try: create dto from clip presentation
            if (!source.IsTreatmentFileRequired() && source is Clip clip)
            {
                dto = new TreatmentDto(clip);
                path = source.DataContext.GetAbsoluteFilePath(source as IRecordWithFile);
            }
            else
            {
                throw new InvalidOperationException("Saved annotation file not found.");
            }
        }
        else
        {
            // normal path: get values from treatment file
            dto = XmlUtil.Load<TreatmentDto>(path);
        }

        // copy window rotation to window fill
        var windowFill = dto.Media?.Style?.Fill;
        // Rotation is copied only when the media style has a fill and the parent's attributes
        // implement IAnnotateableAttributes.
        if (windowFill != null &&
            source.Parent?.Attributes is IAnnotateableAttributes depoAttributes)
            windowFill.RotationDegrees = Dto.Create(depoAttributes.RotationDegrees);

        // These values always come from the database record, overriding whatever the file
        // contained.
        dto.Flags = Dto.Create((int)source.Flags);
        dto.Name = Dto.Create(source.Name);
        dto.MediaId = source.MediaId.ToString();
        // Shared media ids are split by target type: treatments and clips go to separate string
        // arrays.
        dto.SharedTreatmentMediaIds = source.GetSharedMediaIds<Treatment>()
            .SelectToArray(s => s.ToString());
        dto.SharedClipMediaIds = source.GetSharedMediaIds<Clip>()
            .SelectToArray(s => s.ToString());

        return dto;
    }

    #endregion

    #region Upgrades

    /// <summary>
    /// Migrates settings in place without updating s.Version; the Version constructor throws when
    /// the stored string is null or not a valid version. Blocks run independently in ascending
    /// order, so settings stored at 4.1.20 skip everything up to 4.1.19 and receive 4.1.21 and
    /// every later block. Comparisons are numeric per component, so 4.0.9 counts as lower than
    /// 4.0.10.
    /// </summary>
    public static void ApplyUpgrades(AppSettingsDto s)
    {
        var currentVersion = new Version(s.Version);

        // handle upgrades

        if (currentVersion < new Version("4.0.8"))
        {
            // Each "obsolete setting" line nulls the value on the DTO, so it is no longer carried
            // in the settings.
            if (s.AudioVisualSettings != null)
                s.AudioVisualSettings.PlayerSettings = null; // obsolete setting
        }

        if (currentVersion < new Version("4.0.9"))
        {
            if (s.PresentationSettings != null)
            {
                s.PresentationSettings.HoverIndicatorStyle = null; // obsolete setting
                s.PresentationSettings.SelectionIndicatorStyle = null; // obsolete setting
            }
        }

        if (currentVersion < new Version("4.0.10"))
        {
            if (s.PresentationSettings != null)
                s.PresentationSettings.MediaPrefetchDelayMilliseconds = null; // obsolete setting
        }

        // 4.0.12 - removed
        if (currentVersion < new Version("4.0.12"))
            s.ReleaseTrack = null; // obsolete setting

        if (currentVersion < new Version("4.0.14"))
        {
            // an upgrade from a version prior to 4.0.14 won't work for correctly migrate
            // the value of VideoSize, but upgrades aren't supported anyway
            if (s.DesignationSettings != null &&
                s.DesignationSettings!.VideoSize.TryGetValue(out VideoSizePreset size) &&
                size == VideoSizePreset.Invisible)
            {
                s.DesignationSettings.VideoSize = null;
            }
        }

        if (currentVersion < new Version("4.0.15"))
        {
            s.Workspaces = null;
        }

        if (currentVersion < new Version("4.1.17"))
        {
            // handle BatesNumber changes

            var templates = s.PrintSettings?.Templates;
            if (templates != null)
            {
                var defaultTemplate = PrintTemplate.Defaults[0];
                foreach (PrinterTemplateDto template in templates)
                {
                    var fields = template.Fields;
                    if (fields != null)
                    {
                        foreach (var field in fields)
                        {
                            // A field is given the bracketed BatesNumber content only when it is
                            // disabled, sits at TopCenter and has no value, so enabling it later
                            // shows the number.
                            if (field.IsEnabled.TryGetValue(out bool isEnabled) &&
                                isEnabled == false &&
                                field.Position.TryGetValue(out LabelPosition position) &&
                                position == LabelPosition.TopCenter &&
                                string.IsNullOrEmpty(field.Value))
                            {
                                // if the BatesNumber was disabled but it is the only field at 
                                // TopCenter, make sure it has a value so the user can enable it
                                field.Value = LabelContent.BatesNumber.EncloseInBrackets();
                            }
                        }
                    }

                    // A template named like the first default template gets scale-to-fit and field
                    // editing turned off.
                    if (template.Name == defaultTemplate.Name)
                    {
                        template.ScaleToFit = Dto.Create(false);
                        template.CanEditFields = Dto.Create(false);
                        continue;
                    }
                }
            }

            var stampers = s.ExportSettings?.ImageWriterSettings;
            var stamperLabels = stampers?.Labels;
            if (stamperLabels != null && stampers != null)
            {
                // rubber stamper: add the bottom center bates number if it is missing
                bool hasAnyLabelAtBottomCenter = stamperLabels.Any(f =>
                    f.Position.TryGetValue(out LabelPosition p) &&
                    p == LabelPosition.BottomCenter);
                // Runs only when there are exactly two labels and none is at BottomCenter; the
                // Bates label is inserted between them, giving first, Bates number, second.
                if (!hasAnyLabelAtBottomCenter && stamperLabels.Length == 2)
                {
                    var batesNumberLabel = new LabelField(LabelContent.BatesNumber)
                        { Position = LabelPosition.BottomCenter };
                    stampers.Labels =
                    [
                        stamperLabels[0],
                        new LabelFieldDto(batesNumberLabel),
                        stamperLabels[1]
                    ];
                }
            }
        }

        if (currentVersion < new Version("4.1.19"))
        {
            // The emphasized style starts as a copy of TextStyle but with a solid white fill.
            var scroller = s.DesignationSettings?.ScrollingTextSettings;
            if (scroller != null && scroller.TextStyle != null)
            {
                // copy TextStyle to EmphasizedTextStyle
                var newEmphasizedStyle = new TextStyle();
                scroller.TextStyle.CopyTo(newEmphasizedStyle);
                scroller.EmphasizedTextStyle = new StyleDto(newEmphasizedStyle)
                {
                    Fill = new BrushDto(Brushes.SolidWhite)
                };

                // combine color and opacity of MaskStyle and add it to the TextStyle brush
                var maskStyle = scroller.MaskStyle;
                var textStyleBrush = scroller.TextStyle?.Fill;
                if (maskStyle != null && textStyleBrush != null &&
                    maskStyle.Opacity.TryGetValue(out float maskOpacity))
                {
                    // The mask opacity becomes the alpha of a white blend color; for example,
                    // opacity 0.25 gives (1 - 0.25) * 255 = 191.25, which the cast truncates to
                    // 191.
                    var blendColor = Colors.SetAlpha(Colors.White, (byte)((1 - maskOpacity) * 255));
                    textStyleBrush.BlendColor = Dto.Create(blendColor);
                }
            }
        }

        if (currentVersion < new Version("4.1.21"))
        {
            // create 2 new properties for including designation text and links
            // in video export.  Use previous setting to set both
            var exportSettings = s.ExportSettings;

            // convert from older settings
            if (exportSettings != null &&
                exportSettings.IncludeDesignationTextAndLinksInVideoExport.TryGetValue(out bool include))
            {
                // The single old flag sets both new flags to the same value; if it has no value,
                // neither new flag is set.
                exportSettings.IncludeDesignationTextInVideoExport = Dto.Create(include);
                exportSettings.IncludeDesignationLinksInVideoExport = Dto.Create(include);
            }

            // issue #268 - provide support for .aif extension in audio registrations
            var registrationSettings = s.RegistrationSettings;
            // Inserts "aif" after every "aiff" when "aif" is not already a separate
            // space-delimited token; for example, "wav aiff" becomes "wav aiff aif".
            if (registrationSettings != null &&
                registrationSettings.AudioFileExtensions.TryGetValue(out string exts) &&
                exts.Contains("aiff") &&
                !exts.Split(' ').Contains("aif"))
            {
                registrationSettings.AudioFileExtensions =
                    Dto.Create(exts.Replace("aiff", "aiff aif"));
            }
        }

        if (currentVersion < new Version("4.1.22"))
        {
            // 4.1.22 - obsolete setting in favor of DesignationSettingsDto.DefaultTranscriptTextSettings
            if (s.PresentationSettings != null)
                s.PresentationSettings.TranscriptTextSettings = null;
        }

        if (currentVersion < new Version("4.1.23"))
        {
            var diagnosticSettings = s.DiagnosticSettings;
            if (diagnosticSettings != null)
            {
                // copy log file level to log level
                diagnosticSettings.LogLevel = diagnosticSettings.LogFileLevel;
            }
        }

        if (currentVersion < new Version("4.1.24"))
        {
            var settings = s.DesignationSettings;
            if (settings != null &&
                settings.DefaultHighlighters.TryCreateEach(out var defaultHighlighters))
            {
                // do not replace any default items
                if (!defaultHighlighters.Any(h => h.Id == 9))
                {
                    // add overlap highlighter
                    var overlap = DesignationSettings.DefaultOverlapHighlighter;
                    defaultHighlighters = defaultHighlighters.Append(overlap).ToReadOnly();

                    // save changes
                    settings.DefaultHighlighters = defaultHighlighters
                        .SelectToArray(h => new HighlighterSettingsDto(h));
                }
            }
        }

        if (currentVersion < new Version("4.3.1"))
        {
            var presentationSettings = s.PresentationSettings;
            var showRemainingStatusBar = presentationSettings?.ShowRemainingDepoRunTimeInStatusBar;
            if (presentationSettings != null && showRemainingStatusBar.TryGetValue(out bool showRemaining))
            {
                // The old boolean maps to Remaining or None; when it has no value, the new mode is
                // left unchanged.
                presentationSettings.ShowPlaybackTimeInStatusBar = showRemaining
                    ? Dto.Create(StatusBarPlaybackTimeMode.Remaining)
                    : Dto.Create(StatusBarPlaybackTimeMode.None);
            }

            // migrate split name format to new location
            var designationSettings = s.DesignationSettings;
            // The format is copied only when the new location is empty, so an existing value is
            // never overwritten.
            if (designationSettings != null &&
                designationSettings.DepoRunSplitNameFormat != null &&
                designationSettings.DesignationScriptSplitNameFormat == null)
            {
                designationSettings.DesignationScriptSplitNameFormat =
                    designationSettings.DepoRunSplitNameFormat;
            }

            // Replace MediaScriptScene with MediaScene and DepoRunScene with DesignationScene in PrintSettings
            var printSettings = s.PrintSettings;
            // Renamed media types are removed and their replacements added at the end of the list,
            // not in place; the list is written back only when it existed.
            var types = printSettings?.MediaTypes?.ToList();
            if (types?.Contains("MediaScriptScene") == true)
            {
                types.Remove("MediaScriptScene");
                types.Add("MediaScene");
            }

            if (types?.Contains("DepoRunScene") == true)
            {
                types.Remove("DepoRunScene");
                types.Add("DesignationScene");
            }

            if (printSettings != null && types != null)
                printSettings.MediaTypes = types.ToArray();

            // get rid of av settings with external EncoderSettings & PlayerSettings
            var avSettings = s.AudioVisualSettings;
            // Both encoder and player settings are dropped from the audiovisual settings.
            if (avSettings != null)
            {
                avSettings.EncoderSettings = null;
                avSettings.PlayerSettings = null;
            }
        }

        if (currentVersion < new Version("4.3.2"))
        {
            var dbSettings = s.DatabaseSettings;
            if (dbSettings != null)
            {
                dbSettings.ChangePollingInterval = null;
            }
        }

        if (currentVersion < new Version("4.3.4"))
        {
            // get rid of property no longer handled by server (issue #1076)
            s.ResetUIHardwareAccelerationOnAppFocus = null;
        }

        if (currentVersion < new Version("4.3.7"))
        {
            // get rid of av settings with external PlayerSettings
            var avSettings = s.AudioVisualSettings;
            if (avSettings != null)
            {
                avSettings.PlayerSettings = null;
            }
        }

        if (currentVersion < new Version("4.3.8"))
        {
            // add AMR audio file format
            var dbSettings = s.RegistrationSettings;
            if (dbSettings != null && dbSettings.AudioFileExtensions.TryGetValue(out string extString))
            {
                var extensions = extString.Split(' ');
                // "amr" is added only when no token matches it exactly (case-sensitive); the list
                // is then sorted case-insensitively and rejoined with spaces, so "wav mp3" becomes
                // "amr mp3 wav".
                if (!extensions.Contains("amr"))
                {
                    string newExtString = extensions.Append("amr")
                        .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                        .Join(" ");
                    dbSettings.AudioFileExtensions = Dto.Create(newExtString);
                }
            }
        }

        if (currentVersion < new Version("4.3.9"))
        {
            if (s.PrintSettings != null)
            {
                var ps = new PrintSettings();
                ps.SetDefaults();
            }
        }

        if (currentVersion < new Version("4.3.10"))
        {
            // update transcript toolbar settings
            var toolbarSettings = s.DesignationSettings?.TranscriptToolbarSettings;
            if (toolbarSettings != null)
            {
                // The add-full-transcript-as-new-list button is forced visible.
                toolbarSettings.IsAddFullTranscriptAsNewListButtonVisible = Dto.Create(true);
            }
        }

        if (currentVersion < new Version("4.3.11"))
        {
            var diagnosticSettings = s.DiagnosticSettings;
            var p = s.PresentationSettings;
            if (p != null && diagnosticSettings != null &&
                diagnosticSettings.ShowErrors.TryGetValue(out var show))
            {
                // Error suppression while presenting is set to the inverse of ShowErrors, only
                // when ShowErrors has a value.
                p.SuppressErrorsWhenPresenting = Dto.Create(!show);
            }
        }

        if (currentVersion < new Version("4.4.2"))
        {
            if (s.AudioVisualSettings is { } av)
            {
                // Both rate lists are overwritten with the defaults of a freshly defaulted
                // AudiovisualSettings, whatever the user had stored.
                var ds = new AudiovisualSettings();
                ds.SetDefaults();
                av.FastForwardRates = DataValue.Serialize(ds.FastForwardRates, 4);
                av.FastReverseRates = DataValue.Serialize(ds.FastReverseRates, 4);
            }
        }

        if (currentVersion < new Version("4.4.3"))
        {
            var ps = s.AudioVisualSettings?.PlayerSettings;
            if (ps != null)
            {
                // replace the EVR64 renderer with VMR9
                if (ps.VideoRenderer?.Equals("EVR64", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    ps.VideoRenderer = "VMR9";
                }
            }
        }

        if (currentVersion < new Version("4.4.4"))
        {
            var ds = s.DatabaseSettings;
            if (ds != null)
            {
                ds.AutoOptimizeOnOpen = Dto.Create(false);
            }
        }

        if (currentVersion < new Version("4.4.5"))
        {
            var ds = s.DatabaseSettings;
            if (ds != null)
            {
                ds.JournalMode = ValueDto.Create(DatabaseJournalMode.Delete);
            }
        }

        if (currentVersion < new Version("4.5.0"))
        {
            var ps = s.AudioVisualSettings?.PlayerSettings;
            if (ps != null)
            {
                // An "auto" decoder is cleared to null, and only the first "auto" option is
                // removed; Except also returns each remaining option once, by that type's
                // equality.
                if (ps.HardwareDecoder == "auto")
                    ps.HardwareDecoder = null;

                if (ps.HardwareDecoderOptions is { } adds)
                {
                    var firstAuto = ps.HardwareDecoderOptions
                        .Where(o => o.Value == "auto")
                        .FirstOrDefault();
                    if (firstAuto is not null)
                    {
                        ps.HardwareDecoderOptions = ps.HardwareDecoderOptions!
                            .Except(new[] { firstAuto })
                            .ToArray();
                    }
                }
            }
        }

        if (currentVersion < new Version("4.5.1"))
        {
            var rs = s.RegistrationSettings;
            if (rs != null)
            {
                // Auto-offset of audiovisual edit lists is cleared from the registration settings.
                rs.AutoOffsetAudiovisualEditLists = null;
            }
        }

        if (currentVersion < new Version("4.5.2"))
        {
            var ts = s.PresentationSettings?.ToolSettings?.TextSettings;
            if (ts != null)
            {
                // Font family options are cleared when text tool settings exist.
                ts.FontFamilyOptions = null;
            }
        }

        // issue #1340 - remove ImageStamperSettingsDto.Colors - no longer supported
        if (currentVersion < new Version("4.5.3"))
        {
            var ImageStamperSettings = s.ImageStamperSettings;
            if (ImageStamperSettings != null)
            {
                // Image stamper colors are cleared when the stamper settings exist.
                ImageStamperSettings.Colors = null;
            }
        }
    }

    #endregion
}
