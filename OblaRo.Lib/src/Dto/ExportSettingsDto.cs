/*
 * Moves export preferences between a live ExportSettings object and a form XmlSerializer can write
 * under the ExportSettings element name. The constructor reads the settings passed to it, wrapping
 * each scalar value, turning the delimiter options into an array of option wrappers, copying image
 * media types into an array and nesting the image writer options in their own wrapper. CopyTo runs
 * the other way, writing each wrapped value back onto an existing ExportSettings and reusing that
 * object's image writer settings and delimiter option list instead of swapping them out. The two
 * directions must stay paired: a setting read in the constructor but never written in CopyTo is
 * saved yet not restored on load.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Serialized snapshot of export preferences; every setting is optional when read back, so
    /// partial files apply cleanly.
    /// </summary>
    [XmlType("ExportSettings")]
    public class ExportSettingsDto : DataTransferObject<ExportSettings>
    {
        /// <summary>
        /// XmlSerializer calls this to create the instance before it fills properties from the XML,
        /// so every property stays null unless the XML supplies it.
        /// </summary>
        public ExportSettingsDto()
        {

        }

        /// <summary>
        /// The settings object, its DelimiterOptions and its ImageMediaTypes are all dereferenced
        /// without null checks, so each must be non-null. For example, with three delimiter
        /// options, DelimiterOptions ends up holding three OptionDto entries, and the selected
        /// delimiter's text is kept apart in Delimiter.
        /// </summary>
        public ExportSettingsDto(ExportSettings s)
        {
            // Each delimiter option is stored with the list, so CopyTo can rebuild the options and
            // restore the selected one.
            DelimiterOptions = s.DelimiterOptions.GetOptions().SelectToArray(o => OptionDto.Create(o));
            // The selected delimiter is stored apart from the option list because CopyTo uses it
            // in the predicate that decides which rebuilt option becomes the selection.
            Delimiter = Dto.Create(s.Delimiter);
            // Stored on its own wrapper and restored on its own in CopyTo; the option callback
            // there reassigns only Delimiter and never touches this value.
            CustomDelimiter = Dto.Create(s.CustomDelimiter);

            // Dto.Create gives each value the wrapper type its property declares: a StringDto for
            // the text settings and a ValueDto for the flags and enum settings.
            ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
            OutputSingleFile = Dto.Create(s.OutputSingleFile);

            IncludeSubnotebooks = Dto.Create(s.IncludeSubnotebooks);
            IncludeAnnotationsInNotebooks = Dto.Create(s.IncludeAnnotationsInNotebooks);
            IncludeScriptsInNotebooks = Dto.Create(s.IncludeScriptsInNotebooks);
            IncludeDocumentsInNotebooks = Dto.Create(s.IncludeDocumentsInNotebooks);

            IncludeAnnotationsInScenes = Dto.Create(s.IncludeAnnotationsInScenes);
            IncludeTranscriptsInScenes = Dto.Create(s.IncludeTranscriptsInScenes);

            DesignationLineFormat = Dto.Create(s.DesignationLineFormat);
            // Both properties share the FilenameFormat type, so each must be read from its
            // same-named setting; the compiler would not catch the two being swapped.
            FilenameFormat = Dto.Create(s.FilenameFormat);
            MediaSourceFilenameFormat = Dto.Create(s.MediaSourceFilenameFormat);

            VideoSeparationMethod = Dto.Create(s.VideoSeparationMethod);

            // Stored as a plain array because XmlSerializer cannot write the read-only collection
            // type the settings use.
            ImageMediaTypes = s.ImageMediaTypes.ToArray();

            PrefixFilenameWithOrder = Dto.Create(s.PrefixFilenameWithOrder);

            IncludeNestedAnnotationsInImageExport = Dto.Create(s.IncludeNestedAnnotationsInImageExport);

            IncludeDesignationTextInVideoExport = Dto.Create(s.IncludeDesignationTextInVideoExport);
            IncludeDesignationLinksInVideoExport = Dto.Create(s.IncludeDesignationLinksInVideoExport);

            IncludeDocumentsInMediaExport = Dto.Create(s.IncludeDocumentsInMediaExport);
            IncludeAudiovisualsInMediaExport = Dto.Create(s.IncludeAudiovisualsInMediaExport);

            IncludeClosedCaptionsInVideo = Dto.Create(s.IncludeClosedCaptionsInVideo);
            UseHighlighterColorForClosedCaptions = Dto.Create(s.UseHighlighterColorForClosedCaptions);
            ClosedCaptionFormat = Dto.Create(s.ClosedCaptionFormat);

            DesignationScriptFormat = Dto.Create(s.DesignationScriptFormat);
            MediaScriptFormat = Dto.Create(s.MediaScriptFormat);
            TimelineScriptFormat = Dto.Create(s.TimelineScriptFormat);
            NotebookFormat = Dto.Create(s.NotebookFormat);

            // No combination of these exhibit list flags is checked; each is wrapped on its own,
            // so choices that conflict pass through unchanged in both directions.
            IncludeDesignationListsInExhibitList = Dto.Create(s.IncludeDesignationListsInExhibitList);
            IncludeMediaScriptsInExhibitList = Dto.Create(s.IncludeMediaScriptsInExhibitList);
            IncludeTranscriptsInExhibitList = Dto.Create(s.IncludeTranscriptsInExhibitList);
            // The setting's Audiovisuals spelling is read into the AudioVisuals property, and the
            // XML element takes the property's name, so renaming the property would stop files
            // written earlier from restoring this flag.
            IncludeAudioVisualsInExhibitList = Dto.Create(s.IncludeAudiovisualsInExhibitList);
            IncludeDocumentsInExhibitList = Dto.Create(s.IncludeDocumentsInExhibitList);
            IncludePageCountsInExhibitList = Dto.Create(s.IncludePageCountsInExhibitList);
            IncludePagesInExhibitList = Dto.Create(s.IncludePagesInExhibitList);
            IncludeAnnotationsInExhibitList = Dto.Create(s.IncludeAnnotationsInExhibitList);
            IncludeBatesNumbersInExhibitList = Dto.Create(s.IncludeBatesNumbersInExhibitList);
            IncludeNamesInExhibitList = Dto.Create(s.IncludeNamesInExhibitList);
            IncludeMediaIdsInExhibitList = Dto.Create(s.IncludeMediaIdsInExhibitList);
            IncludeOnlyNotebookContentsInExhibitList = Dto.Create(s.IncludeOnlyNotebookContentsInExhibitList);
            IncludeOnlyAdmittedMediaInExhibitList = Dto.Create(s.IncludeOnlyAdmittedMediaInExhibitList);
            IncludeAdmittedDateInExhibitList = Dto.Create(s.IncludeAdmittedDateInExhibitList);

            IncludePageBreaksInTranscriptTextExport = Dto.Create(s.IncludePageBreaksInTranscriptTextExport);
            IncludePageNumbersInTranscriptTextExport = Dto.Create(s.IncludePageNumbersInTranscriptTextExport);
            IncludeLineNumbersInTranscriptTextExport = Dto.Create(s.IncludeLineNumbersInTranscriptTextExport);
            IncludeTimestampsInTranscriptTextExport = Dto.Create(s.IncludeTimestampsInTranscriptTextExport);

            OpenOutputFolder = Dto.Create(s.OpenOutputFolder);
            OnlyIncludeFirstPageOfFullDocumentsInImageExport = Dto.Create(s.OnlyIncludeFirstPageOfFullDocumentsInImageExport);

            // Nested DTO so the image writer options serialize as a child element and are copied
            // into the existing object.
            ImageWriterSettings = new ImageWriterSettingsDto(s.ImageWriterSettings);
        }

        /// <summary>
        /// Each setting is applied only when present. Apart from the delimiter step, the order
        /// carries no meaning because each line writes one independent property.
        /// </summary>
        public override void CopyTo(ExportSettings destination, bool deepCopy = false)
        {
            // Every step writes to destination, so it must be non-null. A wrapper whose
            // TryGetValue returns false leaves that setting as it was: if the wrapper for
            // ClosedCaptionFormat holds no value, the destination keeps its current caption format
            // while the other settings are still applied.
            if (IncludeDesignationTextInVideoExport.TryGetValue(out var includeDesignationTextInVideoExport)) destination.IncludeDesignationTextInVideoExport = includeDesignationTextInVideoExport;
            if (IncludeDesignationLinksInVideoExport.TryGetValue(out var includeDesignationLinksInVideoExport)) destination.IncludeDesignationLinksInVideoExport = includeDesignationLinksInVideoExport;

            if (IncludeClosedCaptionsInVideo.TryGetValue(out var includeClosedCaptionsInVideo)) destination.IncludeClosedCaptionsInVideo = includeClosedCaptionsInVideo;
            if (UseHighlighterColorForClosedCaptions.TryGetValue(out var closedCaptionsUseHighlightColor)) destination.UseHighlighterColorForClosedCaptions = closedCaptionsUseHighlightColor;
            if (ClosedCaptionFormat.TryGetValue(out var closedCaptionFormat)) destination.ClosedCaptionFormat = closedCaptionFormat;

            if (DesignationScriptFormat.TryGetValue(out var designationFormat)) destination.DesignationScriptFormat = designationFormat;
            if (MediaScriptFormat.TryGetValue(out var mediaScriptFormat)) destination.MediaScriptFormat = mediaScriptFormat;
            if (TimelineScriptFormat.TryGetValue(out var timelineScriptFormat)) destination.TimelineScriptFormat = timelineScriptFormat;
            if (NotebookFormat.TryGetValue(out var notebookFormat)) destination.NotebookFormat = notebookFormat;

            // Delimiter is set here, and the options step below can set it again through its
            // callback, so the later write wins.
            if (Delimiter.TryGetValue(out var delimiter)) destination.Delimiter = delimiter;
            // Restored apart from the option list; the rebuild further down reassigns Delimiter
            // through its callback but leaves the custom delimiter text as set here.
            if (CustomDelimiter.TryGetValue(out var customDelimiter)) destination.CustomDelimiter = customDelimiter;
            if (DesignationLineFormat.TryGetValue(out var designationLineFormat)) destination.DesignationLineFormat = designationLineFormat;

            // Options are replaced only when the rebuild succeeds. The callback sets Delimiter
            // again for the option matched by the predicate, keeping the selection in line with
            // the restored list.
            if (DelimiterOptions.TryCreateEach<string>(out var delimiterOptions, v => destination.Delimiter = v, v => v == Delimiter)) destination.DelimiterOptions.SetItems(delimiterOptions);

            // The overwrite confirmation, single-file and video separation settings are
            // independent of the delimiter steps above and of each other.
            if (ConfirmBeforeOverwrite.TryGetValue(out var confirmBeforeOverwrite)) destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
            if (OutputSingleFile.TryGetValue(out var outputSingleFile)) destination.OutputSingleFile = outputSingleFile;
            if (VideoSeparationMethod.TryGetValue(out var videoSeparationMethod)) destination.VideoSeparationMethod = videoSeparationMethod;

            if (IncludeSubnotebooks.TryGetValue(out var includeSubnotebooks)) destination.IncludeSubnotebooks = includeSubnotebooks;
            if (IncludeAnnotationsInNotebooks.TryGetValue(out var includeAnnotationsInNotebooks)) destination.IncludeAnnotationsInNotebooks = includeAnnotationsInNotebooks;
            if (IncludeScriptsInNotebooks.TryGetValue(out var includeScriptsInNotebooks)) destination.IncludeScriptsInNotebooks = includeScriptsInNotebooks;
            if (IncludeDocumentsInNotebooks.TryGetValue(out var includeDocumentsInNotebooks)) destination.IncludeDocumentsInNotebooks = includeDocumentsInNotebooks;

            if (IncludeAnnotationsInScenes.TryGetValue(out var includeAnnotationsInScenes)) destination.IncludeAnnotationsInScenes = includeAnnotationsInScenes;
            if (IncludeTranscriptsInScenes.TryGetValue(out var includeTranscriptsInScenes)) destination.IncludeTranscriptsInScenes = includeTranscriptsInScenes;

            if (IncludeNestedAnnotationsInImageExport.TryGetValue(out var includeNestedAnnotationsInImageExport)) destination.IncludeNestedAnnotationsInImageExport = includeNestedAnnotationsInImageExport;

            // The two formats share a type, so nothing but these property names ties each wrapper
            // to its destination; keep each paired with its same-named setting.
            if (FilenameFormat.TryGetValue(out var filenameFormat)) destination.FilenameFormat = filenameFormat;
            if (MediaSourceFilenameFormat.TryGetValue(out var mediaSourceFilenameFormat)) destination.MediaSourceFilenameFormat = mediaSourceFilenameFormat;

            // A null or empty array is treated as absent, so a snapshot can never clear the list
            // of image media types.
            if (ImageMediaTypes?.Length > 0) destination.ImageMediaTypes = ImageMediaTypes.ToReadOnly();

            // Restored on its own, without reference to FilenameFormat; writing one of these
            // settings here never changes the other.
            if (PrefixFilenameWithOrder.TryGetValue(out var prefixFilenameWithOrder)) destination.PrefixFilenameWithOrder = prefixFilenameWithOrder;

            if (IncludeDesignationListsInExhibitList.TryGetValue(out var includeDesignationListsInExhibitList)) destination.IncludeDesignationListsInExhibitList = includeDesignationListsInExhibitList;
            if (IncludeMediaScriptsInExhibitList.TryGetValue(out var includeMediaScriptsInExhibitList)) destination.IncludeMediaScriptsInExhibitList = includeMediaScriptsInExhibitList;
            if (IncludeTranscriptsInExhibitList.TryGetValue(out var includeTranscriptsInExhibitList)) destination.IncludeTranscriptsInExhibitList = includeTranscriptsInExhibitList;
            // The DTO spells AudioVisuals where the settings use Audiovisuals; the XML element
            // name follows the DTO property.
            if (IncludeAudioVisualsInExhibitList.TryGetValue(out var includeAudioVisualsInExhibitList)) destination.IncludeAudiovisualsInExhibitList = includeAudioVisualsInExhibitList;
            if (IncludeDocumentsInExhibitList.TryGetValue(out var includeDocumentsInExhibitList)) destination.IncludeDocumentsInExhibitList = includeDocumentsInExhibitList;
            if (IncludePageCountsInExhibitList.TryGetValue(out var includePageCountsInExhibitList)) destination.IncludePageCountsInExhibitList = includePageCountsInExhibitList;
            if (IncludePagesInExhibitList.TryGetValue(out var includePagesInExhibitList)) destination.IncludePagesInExhibitList = includePagesInExhibitList;
            if (IncludeAnnotationsInExhibitList.TryGetValue(out var includeAnnotationsInExhibitList)) destination.IncludeAnnotationsInExhibitList = includeAnnotationsInExhibitList;
            if (IncludeBatesNumbersInExhibitList.TryGetValue(out var includeBatesNumbersInExhibitList)) destination.IncludeBatesNumbersInExhibitList = includeBatesNumbersInExhibitList;
            if (IncludeNamesInExhibitList.TryGetValue(out var includeNamesInExhibitList)) destination.IncludeNamesInExhibitList = includeNamesInExhibitList;
            if (IncludeMediaIdsInExhibitList.TryGetValue(out var includeMediaIDsInExhibitList)) destination.IncludeMediaIdsInExhibitList = includeMediaIDsInExhibitList;
            if (IncludeOnlyNotebookContentsInExhibitList.TryGetValue(out var includeOnlyNotebookContentsInExhibitList)) destination.IncludeOnlyNotebookContentsInExhibitList = includeOnlyNotebookContentsInExhibitList;
            if (IncludeOnlyAdmittedMediaInExhibitList.TryGetValue(out var includeOnlyAdmittedMediaInExhibitList)) destination.IncludeOnlyAdmittedMediaInExhibitList = includeOnlyAdmittedMediaInExhibitList;
            if (IncludeAdmittedDateInExhibitList.TryGetValue(out var includeAdmittedDateInExhibitList)) destination.IncludeAdmittedDateInExhibitList = includeAdmittedDateInExhibitList;

            if (IncludeLineNumbersInTranscriptTextExport.TryGetValue(out var includeLineNumbersInTranscriptTextExport)) destination.IncludeLineNumbersInTranscriptTextExport = includeLineNumbersInTranscriptTextExport;
            if (IncludePageNumbersInTranscriptTextExport.TryGetValue(out var includePageNumbersInTranscriptTextExport)) destination.IncludePageNumbersInTranscriptTextExport = includePageNumbersInTranscriptTextExport;
            if (IncludePageBreaksInTranscriptTextExport.TryGetValue(out var includePageBreaksInTranscriptTextExport)) destination.IncludePageBreaksInTranscriptTextExport = includePageBreaksInTranscriptTextExport;
            if (IncludeTimestampsInTranscriptTextExport.TryGetValue(out var includeTimestampsInTranscriptTextExport)) destination.IncludeTimestampsInTranscriptTextExport = includeTimestampsInTranscriptTextExport;

            if (IncludeDocumentsInMediaExport.TryGetValue(out var includeDocumentsInMediaExport)) destination.IncludeDocumentsInMediaExport = includeDocumentsInMediaExport;
            if (IncludeAudiovisualsInMediaExport.TryGetValue(out var includeAudiovisualsInMediaExport)) destination.IncludeAudiovisualsInMediaExport = includeAudiovisualsInMediaExport;

            if (OpenOutputFolder.TryGetValue(out var openOutputFolder)) destination.OpenOutputFolder = openOutputFolder;
            if (OnlyIncludeFirstPageOfFullDocumentsInImageExport.TryGetValue(out var onlyIncludeFirstPageOfFullDocumentsInImageExport)) destination.OnlyIncludeFirstPageOfFullDocumentsInImageExport = onlyIncludeFirstPageOfFullDocumentsInImageExport;

            // Left unchanged when the nested snapshot is absent; when present it is copied into
            // the destination's existing object.
            ImageWriterSettings?.CopyTo(destination.ImageWriterSettings);
        }

        /// <summary>
        /// The constructor always sets this, so it is null only after reading XML that lacks the
        /// element, which is the case the null-conditional in CopyTo skips.
        /// </summary>
        public ImageWriterSettingsDto ImageWriterSettings { get; set; }

        /// <summary>
        /// Holds the selected delimiter text. CopyTo writes it to the destination directly and also
        /// uses it in the predicate that picks the selected entry from the rebuilt option list.
        /// </summary>
        public StringDto Delimiter { get; set; }
        /// <summary>
        /// Filled from the settings by every constructor call, whatever delimiter is selected, so
        /// the custom text survives a round trip even while a listed option is in use.
        /// </summary>
        public StringDto CustomDelimiter { get; set; }

        /// <summary>
        /// Each option serializes as a Delimiter element inside the array element.
        /// </summary>
        [XmlArrayItem("Delimiter")]
        public OptionDto<string>[] DelimiterOptions { get; set; }

        /// <summary>
        /// XmlSerializer names each element after its property, so renaming any wrapper property
        /// here stops files written earlier from restoring that setting.
        /// </summary>
        public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }
        public ValueDto<bool> OutputSingleFile { get; set; }

        public ValueDto<bool> IncludeSubnotebooks { get; set; }
        public ValueDto<bool> IncludeAnnotationsInNotebooks { get; set; }
        public ValueDto<bool> IncludeDocumentsInNotebooks { get; set; }

        public ValueDto<bool> IncludeAnnotationsInScenes { get; set; }
        public ValueDto<bool> IncludeTranscriptsInScenes { get; set; }

        public ValueDto<bool> IncludeNestedAnnotationsInImageExport { get; set; }

        public ValueDto<bool> IncludeDesignationTextInVideoExport { get; set; }
        public ValueDto<bool> IncludeDesignationLinksInVideoExport { get; set; }

        public ValueDto<DesignationLineFormat> DesignationLineFormat { get; set; }
        public ValueDto<FilenameFormat> FilenameFormat { get; set; }
        public ValueDto<FilenameFormat> MediaSourceFilenameFormat { get; set; }

        /// <summary>
        /// XmlSerializer writes each enum entry by its member name, so renaming a MediaType member
        /// breaks loading of files that hold the old name.
        /// </summary>
        public MediaType[] ImageMediaTypes { get; set; }

        public ValueDto<bool> PrefixFilenameWithOrder { get; set; }

        /// <summary>
        /// Enum-valued settings such as this one are wrapped and restored the same way as the
        /// boolean flags, one wrapper per setting.
        /// </summary>
        public ValueDto<VideoSeparationMethod> VideoSeparationMethod { get; set; }

        public ValueDto<bool> IncludeClosedCaptionsInVideo { get; set; }
        public ValueDto<bool> UseHighlighterColorForClosedCaptions { get; set; }

        public ValueDto<ClosedCaptionFormat> ClosedCaptionFormat { get; set; }

        /// <summary>
        /// The four script and notebook formats share the ExportFormat type but are separate
        /// settings, each restored to its same-named destination property.
        /// </summary>
        public ValueDto<ExportFormat> DesignationScriptFormat { get; set; }
        public ValueDto<ExportFormat> MediaScriptFormat { get; set; }
        public ValueDto<ExportFormat> TimelineScriptFormat { get; set; }
        public ValueDto<ExportFormat> NotebookFormat { get; set; }

        public ValueDto<bool> IncludeDesignationListsInExhibitList { get; set; }
        public ValueDto<bool> IncludeMediaScriptsInExhibitList { get; set; }
        public ValueDto<bool> IncludeTranscriptsInExhibitList { get; set; }
        public ValueDto<bool> IncludeAudioVisualsInExhibitList { get; set; }
        public ValueDto<bool> IncludeDocumentsInExhibitList { get; set; }
        public ValueDto<bool> IncludePageCountsInExhibitList { get; set; }
        public ValueDto<bool> IncludePagesInExhibitList { get; set; }
        public ValueDto<bool> IncludeAnnotationsInExhibitList { get; set; }

        public ValueDto<bool> IncludeAdmittedDateInExhibitList { get; set; }
        public ValueDto<bool> IncludeScriptsInNotebooks { get; set; }

        public ValueDto<bool> IncludeBatesNumbersInExhibitList { get; set; }
        public ValueDto<bool> IncludeNamesInExhibitList { get; set; }
        public ValueDto<bool> IncludeMediaIdsInExhibitList { get; set; }
        public ValueDto<bool> IncludeOnlyAdmittedMediaInExhibitList { get; set; }
        public ValueDto<bool> OnlyIncludeFirstPageOfFullDocumentsInImageExport { get; set; }
        public ValueDto<bool> IncludeOnlyNotebookContentsInExhibitList { get; set; }

        public ValueDto<bool> IncludeLineNumbersInTranscriptTextExport { get; set; }
        public ValueDto<bool> IncludePageNumbersInTranscriptTextExport { get; set; }
        public ValueDto<bool> IncludePageBreaksInTranscriptTextExport { get; set; }
        public ValueDto<bool> IncludeTimestampsInTranscriptTextExport { get; set; }

        public ValueDto<bool> IncludeDocumentsInMediaExport { get; set; }
        public ValueDto<bool> IncludeAudiovisualsInMediaExport { get; set; }

        public ValueDto<bool> OpenOutputFolder { get; set; }

        /// <summary>
        /// Filled by neither the constructor nor CopyTo; it only round-trips through XML.
        /// </summary>
        public ValueDto<bool> IncludeDesignationTextAndLinksInVideoExport { get; set; }

        /// <summary>
        /// Filled by neither the constructor nor CopyTo; it only round-trips through XML.
        /// </summary>
        public string DepoRunFormat { get; set; }
    }
}
