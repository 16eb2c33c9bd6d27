using System;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Settings;

/// <summary>
/// Export settings used when exporting content from notebooks and scenes.
/// </summary>
public class ExportSettings : Settings<ExportSettings>
{
	/// <summary>
	/// Initializes a default instance of <see cref="ExportSettings"/>.
	/// </summary>
	public ExportSettings()
	{
		// SetDefaults is sealed here, so the constructor always runs exactly this body. It fills
		// DelimiterOptions and assigns every non-null member listed in MemberNotNull.
		SetDefaults();
	}


	/// <summary>
	/// Sets default values.
	/// </summary>
	[MemberNotNull
	(
		nameof(CustomDelimiter), nameof(Delimiter),
		nameof(ImageMediaTypes),
		nameof(DesignationLineFormat),
		nameof(DesignationScriptFormat), nameof(MediaScriptFormat), nameof(TimelineScriptFormat), nameof(NotebookFormat)
	)]
	public sealed override void SetDefaults()
	{
		// Each option's setter and matcher capture this instance, so selecting an option writes to
		// this object's Delimiter. SetItems replaces any earlier options, so calling SetDefaults
		// again does not duplicate the entries.
		DelimiterOptions.SetItems(ReadOnlyArray.AsReadOnlyArray(
			Option.Create("Tab", "\t",
				isSelectedSetter: v => Delimiter = v, isSelectedGetter: v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Pipe", "|",
				isSelectedSetter: v => Delimiter = v, isSelectedGetter: v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Comma", ",",
				isSelectedSetter: v => Delimiter = v, isSelectedGetter: v => v?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create<string?>("Custom", null,
				isSelectedSetter: v => Delimiter = v, isSelectedGetter: v => (Delimiter is null))
		));

		// The default delimiter is tab, so the Tab option starts selected and the Custom option
		// does not. CustomDelimiter starts as a comma, ready for when Custom is chosen.
		Delimiter = "\t";
		CustomDelimiter = ",";

		// Notebook exports include subnotebooks and annotations by default, and leave out scripts
		// and document text.
		IncludeSubnotebooks = true;
		IncludeAnnotationsInNotebooks = true;
		IncludeScriptsInNotebooks = false;
		IncludeDocumentsInNotebooks = false;

		IncludeAnnotationsInScenes = true;
		IncludeTranscriptsInScenes = true;

		// Overwrite confirmation is on by default, so the user is asked before existing output is
		// replaced.
		ConfirmBeforeOverwrite = true;

		DesignationLineFormat = DesignationLineFormat.Standard;

		ClosedCaptionFormat = ClosedCaptionFormat.WebVTT;

		FilenameFormat = FilenameFormat.IdName;
		VideoSeparationMethod = VideoSeparationMethod.ByRecord;
		IncludeDesignationTextInVideoExport = false;
		IncludeDesignationLinksInVideoExport = false;
		IncludeDocumentsInMediaExport = false;
		IncludeAudiovisualsInMediaExport = false;

		// The script and notebook formats start as ExportFormat.Unknown rather than a concrete
		// format.
		DesignationScriptFormat = ExportFormat.Unknown;
		MediaScriptFormat = ExportFormat.Unknown;
		TimelineScriptFormat = ExportFormat.Unknown;
		NotebookFormat = ExportFormat.Unknown;

		VideoSeparationMethod = VideoSeparationMethod.None;
		MediaSourceFilenameFormat = FilenameFormat.Original;

		//Exhibit List:
		IncludeAudiovisualsInExhibitList = true;
		IncludeDocumentsInExhibitList = true;
		IncludeTranscriptsInExhibitList = true;
		IncludePageCountsInExhibitList = false;
		IncludePagesInExhibitList = false;
		IncludeAnnotationsInExhibitList = false;
		IncludeMediaIdsInExhibitList = true;
		IncludeNamesInExhibitList = true;
		IncludeBatesNumbersInExhibitList = false;
		IncludeOnlyNotebookContentsInExhibitList = false;
		IncludeDesignationListsInExhibitList = false;
		IncludeMediaScriptsInExhibitList = false;
		IncludeOnlyAdmittedMediaInExhibitList = false;
		IncludeAdmittedDateInExhibitList = false;

		// Plain-text transcript exports keep line numbers, page numbers and page breaks by
		// default. Timestamps are left out.
		IncludeLineNumbersInTranscriptTextExport = true;
		IncludePageNumbersInTranscriptTextExport = true;
		IncludePageBreaksInTranscriptTextExport = true;
		IncludeTimestampsInTranscriptTextExport = false;

		OpenOutputFolder = false;

		// By default, image export covers documents, pages and treatments. The array is replaced
		// as a whole, and assigning it raises a single change notification.
		ImageMediaTypes = ReadOnlyArray.AsReadOnlyArray(MediaType.Document, MediaType.Page, MediaType.Treatment);
		OnlyIncludeFirstPageOfFullDocumentsInImageExport = false;
		IncludeNestedAnnotationsInImageExport = true;
		// ImageWriterSettings is get-only, so its defaults are reset on the existing instance
		// rather than on a new object.
		ImageWriterSettings.SetDefaults();
	}


	/// <inheritdoc/>
	public override void CopyTo(ExportSettings destination, bool deepCopy = false)
	{
		// Every value here is assigned on the destination without being cleared first, and each
		// assignment goes through the destination's setter, which can raise change notifications
		// there.
		destination.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
		destination.OutputSingleFile = OutputSingleFile;
		destination.VideoSeparationMethod = VideoSeparationMethod;

		destination.IncludeSubnotebooks = IncludeSubnotebooks;
		destination.IncludeScriptsInNotebooks = IncludeScriptsInNotebooks;
		destination.IncludeAnnotationsInNotebooks = IncludeAnnotationsInNotebooks;
		destination.IncludeDocumentsInNotebooks = IncludeDocumentsInNotebooks;

		destination.IncludeAnnotationsInScenes = IncludeAnnotationsInScenes;
		destination.IncludeTranscriptsInScenes = IncludeTranscriptsInScenes;

		destination.IncludeDocumentsInExhibitList = IncludeDocumentsInExhibitList;
		destination.IncludeAudiovisualsInExhibitList = IncludeAudiovisualsInExhibitList;
		destination.IncludeTranscriptsInExhibitList = IncludeTranscriptsInExhibitList;
		destination.IncludeDesignationListsInExhibitList = IncludeDesignationListsInExhibitList;
		destination.IncludeMediaScriptsInExhibitList = IncludeMediaScriptsInExhibitList;
		destination.IncludeOnlyAdmittedMediaInExhibitList = IncludeOnlyAdmittedMediaInExhibitList;
		destination.IncludeAdmittedDateInExhibitList = IncludeAdmittedDateInExhibitList;
		destination.IncludePageCountsInExhibitList = IncludePageCountsInExhibitList;
		destination.IncludePagesInExhibitList = IncludePagesInExhibitList;
		destination.IncludeAnnotationsInExhibitList = IncludeAnnotationsInExhibitList;
		destination.IncludeMediaIdsInExhibitList = IncludeMediaIdsInExhibitList;
		destination.IncludeNamesInExhibitList = IncludeNamesInExhibitList;
		destination.IncludeBatesNumbersInExhibitList = IncludeBatesNumbersInExhibitList;
		destination.IncludeOnlyNotebookContentsInExhibitList = IncludeOnlyNotebookContentsInExhibitList;

		destination.IncludeLineNumbersInTranscriptTextExport = IncludeLineNumbersInTranscriptTextExport;
		destination.IncludePageNumbersInTranscriptTextExport = IncludePageNumbersInTranscriptTextExport;
		destination.IncludePageBreaksInTranscriptTextExport = IncludePageBreaksInTranscriptTextExport;
		destination.IncludeTimestampsInTranscriptTextExport = IncludeTimestampsInTranscriptTextExport;

		destination.DesignationLineFormat = DesignationLineFormat;
		destination.CustomDelimiter = CustomDelimiter;
		destination.Delimiter = Delimiter;
		destination.OpenOutputFolder = OpenOutputFolder;
		// SetItems fills the destination with option objects whose setters and matchers use the destination.
		destination.DelimiterOptions.SetItems(ReadOnlyArray.AsReadOnlyArray(
			Option.Create("Tab", "\t",
				isSelectedSetter: v => destination.Delimiter = v, isSelectedGetter: v => v?.Equals(destination.Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Pipe", "|",
				isSelectedSetter: v => destination.Delimiter = v, isSelectedGetter: v => v?.Equals(destination.Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create("Comma", ",",
				isSelectedSetter: v => destination.Delimiter = v, isSelectedGetter: v => v?.Equals(destination.Delimiter, StringComparison.OrdinalIgnoreCase) ?? false),
			Option.Create<string?>("Custom", null,
				isSelectedSetter: v => destination.Delimiter = v, isSelectedGetter: v => (destination.Delimiter is null))
		));
		destination.FilenameFormat = FilenameFormat;

		destination.IncludeClosedCaptionsInVideo = IncludeClosedCaptionsInVideo;
		destination.UseHighlighterColorForClosedCaptions = UseHighlighterColorForClosedCaptions;
		destination.ClosedCaptionFormat = ClosedCaptionFormat;

		// ImageMediaTypes is assigned by reference. Both settings objects then hold the same
		// array.
		destination.ImageMediaTypes = ImageMediaTypes;
		destination.IncludeDesignationTextInVideoExport = IncludeDesignationTextInVideoExport;
		destination.IncludeDesignationLinksInVideoExport = IncludeDesignationLinksInVideoExport;
		destination.IncludeDocumentsInMediaExport = IncludeDocumentsInMediaExport;
		destination.IncludeAudiovisualsInMediaExport = IncludeAudiovisualsInMediaExport;
		destination.PrefixFilenameWithOrder = PrefixFilenameWithOrder;
		destination.IncludeNestedAnnotationsInImageExport = IncludeNestedAnnotationsInImageExport;

		destination.DesignationScriptFormat = DesignationScriptFormat;
		destination.MediaScriptFormat = MediaScriptFormat;
		destination.NotebookFormat = NotebookFormat;
		destination.TimelineScriptFormat = TimelineScriptFormat;

		destination.MediaSourceFilenameFormat = MediaSourceFilenameFormat;
		destination.OnlyIncludeFirstPageOfFullDocumentsInImageExport = OnlyIncludeFirstPageOfFullDocumentsInImageExport;

		// Image writer settings are copied into the destination's existing instance, because that
		// property is get-only. The false argument is always passed, regardless of deepCopy.
		ImageWriterSettings.CopyTo(destination.ImageWriterSettings, false);
	}


	/// <summary>
	/// Gets the <see cref="ImageWriterSettings"/> to use when exporting <see cref="ImageExportFormat"/>.
	/// </summary>
	public ImageWriterSettings ImageWriterSettings { get; } = new();

	/// <summary>
	/// Gets a list of delimiter options available to the user.
	/// </summary>
	public Options<string> DelimiterOptions { get; } = [];

	/// <summary>
	/// Gets/sets whether the confirm before overwrite option is enabled.
	/// </summary>
	public bool ConfirmBeforeOverwrite
	{
		get => _confirmBeforeOverwrite;
		// Each setter goes through Notifier.SetProperty, passing the public property name, so
		// views bound by that name receive the change.
		set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value, nameof(ConfirmBeforeOverwrite));
	}

	/// <summary>
	/// Gets/sets whether to output a single file if exporting only one item (i.e. a single notebook, transcript, etc).
	/// </summary>
	public bool OutputSingleFile
	{
		get => _outputSingleFile;
		set => Notifier.SetProperty(ref _outputSingleFile, value, nameof(OutputSingleFile));
	}

	/// <summary>
	/// Gets/sets whether to include subnotebooks when exporting notebooks.
	/// </summary>
	public bool IncludeSubnotebooks
	{
		get => _includeSubnotebooks;
		set => Notifier.SetProperty(ref _includeSubnotebooks, value, nameof(IncludeSubnotebooks));
	}

	/// <summary>
	/// Gets/sets whether to include annotations in notebooks.
	/// </summary>
	public bool IncludeAnnotationsInNotebooks
	{
		get => _includeAnnotationsInNotebooks;
		set => Notifier.SetProperty(ref _includeAnnotationsInNotebooks, value, nameof(IncludeAnnotationsInNotebooks));
	}

	/// <summary>
	/// Gets/sets whether to include document text in notebooks.
	/// </summary>
	public bool IncludeDocumentsInNotebooks
	{
		get => _includeDocumentsInNotebooks;
		set => Notifier.SetProperty(ref _includeDocumentsInNotebooks, value, nameof(IncludeDocumentsInNotebooks));
	}

	/// <summary>
	/// Gets/sets whether to include scripts in notebooks.
	/// </summary>
	public bool IncludeScriptsInNotebooks
	{
		get => _includeScriptsInNotebooks;
		set => Notifier.SetProperty(ref _includeScriptsInNotebooks, value, nameof(IncludeScriptsInNotebooks));
	}

	/// <summary>
	/// Gets/sets whether to include annotations in scenes.
	/// </summary>
	public bool IncludeAnnotationsInScenes
	{
		get => _includeAnnotationsInScenes;
		set => Notifier.SetProperty(ref _includeAnnotationsInScenes, value, nameof(IncludeAnnotationsInScenes));
	}

	/// <summary>
	/// Gets/sets whether to include transcripts in scenes.
	/// </summary>
	public bool IncludeTranscriptsInScenes
	{
		get => _includeTranscriptsInScenes;
		set => Notifier.SetProperty(ref _includeTranscriptsInScenes, value, nameof(IncludeTranscriptsInScenes));
	}

	/// <summary>
	/// Gets/sets whether to include transcripts in exhibit lists.
	/// </summary>
	public bool IncludeTranscriptsInExhibitList
	{
		get => _includeTranscriptsInExhibitList;
		set => Notifier.SetProperty(ref _includeTranscriptsInExhibitList, value, nameof(IncludeTranscriptsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include designation lists in exhibit lists.
	/// </summary>
	public bool IncludeDesignationListsInExhibitList
	{
		get => _includeDesignationListsInExhibitList;
		set => Notifier.SetProperty(ref _includeDesignationListsInExhibitList, value, nameof(IncludeDesignationListsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include media scripts in exhibit lists.
	/// </summary>
	public bool IncludeMediaScriptsInExhibitList
	{
		get => _includeMediaScriptsInExhibitList;
		set => Notifier.SetProperty(ref _includeMediaScriptsInExhibitList, value, nameof(IncludeMediaScriptsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include audiovisuals in exhibit lists.
	/// </summary>
	public bool IncludeAudiovisualsInExhibitList
	{
		get => _includeAudiovisualsInExhibitList;
		set => Notifier.SetProperty(ref _includeAudiovisualsInExhibitList, value, nameof(IncludeAudiovisualsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include documents in exhibit lists.
	/// </summary>
	public bool IncludeDocumentsInExhibitList
	{
		get => _includeDocumentsInExhibitList;
		set => Notifier.SetProperty(ref _includeDocumentsInExhibitList, value, nameof(IncludeDocumentsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include page counts in exhibit lists.
	/// </summary>
	public bool IncludePageCountsInExhibitList
	{
		get => _includePageCountsInExhibitList;
		set => Notifier.SetProperty(ref _includePageCountsInExhibitList, value, nameof(IncludePageCountsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include pages in exhibit lists.
	/// </summary>
	public bool IncludePagesInExhibitList
	{
		get => _includePagesInExhibitList;
		set => Notifier.SetProperty(ref _includePagesInExhibitList, value, nameof(IncludePagesInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include annotations in exhibit lists.
	/// </summary>
	public bool IncludeAnnotationsInExhibitList
	{
		get => _includeAnnotationsInExhibitList;
		set => Notifier.SetProperty(ref _includeAnnotationsInExhibitList, value, nameof(IncludeAnnotationsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include bates numbers in exhibit lists.
	/// </summary>
	public bool IncludeBatesNumbersInExhibitList
	{
		get => _includeBatesNumbersInExhibitList;
		set => Notifier.SetProperty(ref _includeBatesNumbersInExhibitList, value, nameof(IncludeBatesNumbersInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include names in (Media name) in exhibit lists.
	/// </summary>
	public bool IncludeNamesInExhibitList
	{
		get => _includeNamesInExhibitList;
		set => Notifier.SetProperty(ref _includeNamesInExhibitList, value, nameof(IncludeNamesInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include the ID field in exhibit lists.
	/// </summary>
	public bool IncludeMediaIdsInExhibitList
	{
		get => _includeMediaIdsInExhibitList;
		set => Notifier.SetProperty(ref _includeMediaIdsInExhibitList, value, nameof(IncludeMediaIdsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to only include items from notebook/s when exporting exhibit lists
	/// (excludes media/scripts that are in ./Media or ./Scripts but do not have an associated notebook).
	/// </summary>
	public bool IncludeOnlyNotebookContentsInExhibitList
	{
		get => _includeOnlyNotebookContentsInExhibitList;
		set => Notifier.SetProperty(ref _includeOnlyNotebookContentsInExhibitList, value, nameof(IncludeOnlyNotebookContentsInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to only include admitted media (and only include media #s for admitted media) in exhibit lists.
	/// </summary>
	public bool IncludeOnlyAdmittedMediaInExhibitList
	{
		get => _includeOnlyAdmittedMediaInExhibitList;
		set => Notifier.SetProperty(ref _includeOnlyAdmittedMediaInExhibitList, value, nameof(IncludeOnlyAdmittedMediaInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include admitted date for exhibit lists.
	/// </summary>
	public bool IncludeAdmittedDateInExhibitList
	{
		get => _includeAdmittedDateInExhibitList;
		set => Notifier.SetProperty(ref _includeAdmittedDateInExhibitList, value, nameof(IncludeAdmittedDateInExhibitList));
	}

	/// <summary>
	/// Gets/sets whether to include line numbers in the transcript.
	/// </summary>
	public bool IncludeLineNumbersInTranscriptTextExport
	{
		get => _includeLineNumbersInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includeLineNumbersInTranscriptTextExport, value, nameof(IncludeLineNumbersInTranscriptTextExport));
	}

	/// <summary>
	/// Gets/sets whether to include the page numbers in the transcript.
	/// </summary>
	public bool IncludePageNumbersInTranscriptTextExport
	{
		get => _includePageNumbersInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includePageNumbersInTranscriptTextExport, value, nameof(IncludePageNumbersInTranscriptTextExport));
	}

	/// <summary>
	/// Gets/sets whether to include the page breaks in the transcript.
	/// </summary>
	public bool IncludePageBreaksInTranscriptTextExport
	{
		get => _includePageBreaksInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includePageBreaksInTranscriptTextExport, value, nameof(IncludePageBreaksInTranscriptTextExport));
	}

	/// <summary>
	/// Gets/sets whether to include the line timestamps in the transcript.
	/// </summary>
	public bool IncludeTimestampsInTranscriptTextExport
	{
		get => _includeTimestampsInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includeTimestampsInTranscriptTextExport, value, nameof(IncludeTimestampsInTranscriptTextExport));
	}

	/// <summary>
	/// Gets/sets the custom delimiter to use for <see cref="Delimiter"/> if selected.
	/// </summary>
	public string CustomDelimiter
	{
		get => _customDelimiter;
		set => Notifier.SetProperty(ref _customDelimiter, value, nameof(CustomDelimiter));
	}

	/// <summary>
	/// Gets/sets the delimiter to use when outputting delimited text tables.
	/// </summary>
	public string Delimiter
	{
		get => _delimiter;
		set => Notifier.SetProperty(ref _delimiter, value, nameof(Delimiter));
	}

	/// <summary>
	/// Gets/sets the designation line format to use when exporting scripts, transcripts, notebooks and
	/// the media Summary.csv file and "IncludeDesignationData" is true.
	/// </summary>
	public DesignationLineFormat DesignationLineFormat
	{
		get => _designationLineFormat;
		set => Notifier.SetProperty(ref _designationLineFormat, value, nameof(DesignationLineFormat));
	}

	/// <summary>
	/// Gets/sets the format to use when exporting the designation script.
	/// </summary>
	public ExportFormat DesignationScriptFormat
	{
		get => _designationScriptFormat;
		set => Notifier.SetProperty(ref _designationScriptFormat, value, nameof(DesignationScriptFormat));
	}

	/// <summary>
	/// Gets/sets the format to use when exporting the media script.
	/// </summary>
	public ExportFormat MediaScriptFormat
	{
		get => _mediaScriptFormat;
		set => Notifier.SetProperty(ref _mediaScriptFormat, value, nameof(MediaScriptFormat));
	}

	/// <summary>
	/// Gets/sets the format to use when exporting the timeline script.
	/// </summary>
	public ExportFormat TimelineScriptFormat
	{
		get => _timelineScriptFormat;
		set => Notifier.SetProperty(ref _timelineScriptFormat, value, nameof(TimelineScriptFormat));
	}

	/// <summary>
	/// Gets/sets the format to use when exporting notebooks.
	/// </summary>
	public ExportFormat NotebookFormat
	{
		get => _notebookFormat;
		set => Notifier.SetProperty(ref _notebookFormat, value, nameof(NotebookFormat));
	}

	/// <summary>
	/// Gets/sets whether to open the resulting output folder after an export.
	/// </summary>
	public bool OpenOutputFolder
	{
		get => _openOutputFolder;
		set => Notifier.SetProperty(ref _openOutputFolder, value, nameof(OpenOutputFolder));
	}

	/// <summary>
	/// Gets/sets whether to include closed captions in exported video.
	/// </summary>
	public bool IncludeClosedCaptionsInVideo
	{
		get => _includeClosedCaptionsInVideo;
		set => Notifier.SetProperty(ref _includeClosedCaptionsInVideo, value, nameof(IncludeClosedCaptionsInVideo));
	}

	/// <summary>
	/// Gets/sets whether to use the highlighter color or black/white text color highlighting for closed captions.
	/// </summary>
	public bool UseHighlighterColorForClosedCaptions
	{
		get => _useHighlighterColorForClosedCaptions;
		set => Notifier.SetProperty(ref _useHighlighterColorForClosedCaptions, value, nameof(UseHighlighterColorForClosedCaptions));
	}

	/// <summary>
	/// Gets/sets whether to include nested annotations when exporting the annotated media image.
	/// </summary>
	public bool IncludeNestedAnnotationsInImageExport
	{
		get => _includeNestedAnnotationsInImageExport;
		set => Notifier.SetProperty(ref _includeNestedAnnotationsInImageExport, value, nameof(IncludeNestedAnnotationsInImageExport));
	}

	/// <summary>
	/// Gets/sets the file format to use when exporting the video's closed caption file.
	/// </summary>
	public ClosedCaptionFormat ClosedCaptionFormat
	{
		get => _closedCaptionFormat;
		set => Notifier.SetProperty(ref _closedCaptionFormat, value, nameof(ClosedCaptionFormat));
	}

	/// <summary>
	/// Gets/sets the file format to use when naming exported files.
	/// </summary>
	public FilenameFormat FilenameFormat
	{
		get => _filenameFormat;
		set => Notifier.SetProperty(ref _filenameFormat, value, nameof(FilenameFormat));
	}

	/// <summary>
	/// Gets/sets the file format to use when naming exported media source files.
	/// </summary>
	public FilenameFormat MediaSourceFilenameFormat
	{
		get => _mediaSourceFilenameFormat;
		set => Notifier.SetProperty(ref _mediaSourceFilenameFormat, value, nameof(MediaSourceFilenameFormat));
	}

	/// <summary>
	/// Gets/sets the media types to include in exported image output folder of an export.
	/// </summary>
	public IReadOnlyArray<MediaType> ImageMediaTypes
	{
		get => _imageMediaTypes;
		set => Notifier.SetProperty(ref _imageMediaTypes, value, nameof(ImageMediaTypes));
	}

	/// <summary>
	/// Gets/sets whether to only include the first page of full documents (media type <see cref="MediaType.Document"/>) when exporting as images.
	/// </summary>
	public bool OnlyIncludeFirstPageOfFullDocumentsInImageExport
	{
		get => _onlyIncludeFirstPageOfFullDocumentsInImageExport;
		set => Notifier.SetProperty(ref _onlyIncludeFirstPageOfFullDocumentsInImageExport, value, nameof(OnlyIncludeFirstPageOfFullDocumentsInImageExport));
	}

	/// <summary>
	/// Gets/sets whether to prefix the image filename with a digit indicating the export order:
	/// [order #] - filename. For example, "1 - 0000001 - document.png".
	/// </summary>
	public bool PrefixFilenameWithOrder
	{
		get => _prefixFilenameWithOrder;
		set => Notifier.SetProperty(ref _prefixFilenameWithOrder, value, nameof(PrefixFilenameWithOrder));
	}

	/// <summary>
	/// Gets/sets whether to embed designation text on top of the annotated media before exporting as video.
	/// </summary>
	public bool IncludeDesignationTextInVideoExport
	{
		get => _includeDesignationText;
		// The backing field name differs from the property name. The notification still uses the
		// public property name, so bindings keep working.
		set => Notifier.SetProperty(ref _includeDesignationText, value, nameof(IncludeDesignationTextInVideoExport));
	}

	/// <summary>
	/// Gets/sets whether to embed highlighted link target designation text on top of the annotated media before exporting as video.
	/// </summary>
	public bool IncludeDesignationLinksInVideoExport
	{
		get => _includeLinksInVideoExport;
		set => Notifier.SetProperty(ref _includeLinksInVideoExport, value, nameof(IncludeDesignationLinksInVideoExport));
	}

	/// <summary>
	/// Gets/sets whether to include documents in media exports.
	/// </summary>
	public bool IncludeDocumentsInMediaExport
	{
		get => _includeDocumentsInMediaExport;
		set => Notifier.SetProperty(ref _includeDocumentsInMediaExport, value, nameof(IncludeDocumentsInMediaExport));
	}

	/// <summary>
	/// Gets/sets whether to include audiovisuals in media exports.
	/// </summary>
	public bool IncludeAudiovisualsInMediaExport
	{
		get => _includeAudiovisualsInMediaExport;
		set => Notifier.SetProperty(ref _includeAudiovisualsInMediaExport, value, nameof(IncludeAudiovisualsInMediaExport));
	}

	/// <summary>
	/// Gets/sets whether and how to separate media segments when exporting annotated media.
	/// </summary>
	public VideoSeparationMethod VideoSeparationMethod
	{
		get => _videoSeparationMethod;
		set => Notifier.SetProperty(ref _videoSeparationMethod, value, nameof(VideoSeparationMethod));
	}


	private bool _confirmBeforeOverwrite;
	private bool _outputSingleFile;
	private bool _openOutputFolder;
	private bool _includeSubnotebooks;
	private bool _includeDocumentsInNotebooks;
	private bool _includeAnnotationsInNotebooks;
	private bool _includeScriptsInNotebooks;
	private bool _includeTranscriptsInScenes;
	private bool _includeAnnotationsInScenes;
	private bool _includeDocumentsInExhibitList;
	private bool _includeAudiovisualsInExhibitList;
	private bool _includeTranscriptsInExhibitList;
	private bool _includeDesignationListsInExhibitList;
	private bool _includeMediaScriptsInExhibitList;
	private bool _includePageCountsInExhibitList;
	private bool _includePagesInExhibitList;
	private bool _includeAnnotationsInExhibitList;
	private bool _includeBatesNumbersInExhibitList;
	private bool _includeNamesInExhibitList;
	private bool _includeMediaIdsInExhibitList;
	private bool _includeOnlyNotebookContentsInExhibitList;
	private bool _includeOnlyAdmittedMediaInExhibitList;
	private bool _includeAdmittedDateInExhibitList;
	private bool _onlyIncludeFirstPageOfFullDocumentsInImageExport;
	private bool _includeNestedAnnotationsInImageExport;
	private bool _includeDesignationText;
	private bool _includeLinksInVideoExport;
	private bool _prefixFilenameWithOrder;
	/// <summary>
	/// This starts as the empty array rather than null, so the property is never null, even before
	/// SetDefaults assigns its default list.
	/// </summary>
	private IReadOnlyArray<MediaType> _imageMediaTypes = ReadOnlyArray<MediaType>.Empty;
	/// <summary>
	/// These fields are declared nullable because the Custom delimiter option stores null in
	/// Delimiter.
	/// </summary>
	private string? _customDelimiter;
	private string? _delimiter;
	private bool _includeLineNumbersInTranscriptTextExport;
	private bool _includePageNumbersInTranscriptTextExport;
	private bool _includePageBreaksInTranscriptTextExport;
	private bool _includeTimestampsInTranscriptTextExport;
	private bool _includeDocumentsInMediaExport;
	private bool _includeAudiovisualsInMediaExport;
	private bool _includeClosedCaptionsInVideo;
	private bool _useHighlighterColorForClosedCaptions;
	private ClosedCaptionFormat _closedCaptionFormat;
	private FilenameFormat _filenameFormat;
	private FilenameFormat _mediaSourceFilenameFormat;
	private DesignationLineFormat _designationLineFormat;
	private ExportFormat _designationScriptFormat;
	private ExportFormat _mediaScriptFormat;
	private ExportFormat _notebookFormat;
	private ExportFormat _timelineScriptFormat;
	private VideoSeparationMethod _videoSeparationMethod;
}
