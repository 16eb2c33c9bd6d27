/*
 * Holds the transcript report options as values stored through Notifier.SetProperty, resets them,
 * and copies them field by field. A copy aimed at a whole ReportSettings is passed on to that
 * object's transcript part, so only that part receives the values.
 */
using OblaRo.IO;

namespace OblaRo.Settings;

/// <summary>
/// Settings of transcript reports: the layout, how designated text is highlighted, and the cover
/// page and files made.
/// </summary>
public class TranscriptReportSettings : ReportTypeSettings<TranscriptReportSettings>
{
	private bool _printColorKey;
	private TranscriptReportType _reportType;
	private bool _isFirstPageFull;
	private float _minHighlightLightness;
	private bool _highlightTranscriptText;
	private bool _includeCoverPage;
	private bool _includeDateOnCover;
	/// <summary>
	/// After SetDefaults this holds null, so code reading the subtitle sees null until one is set.
	/// </summary>
	private string _coverSubtitle;
	private bool _isSingleFileOutput;
	private bool _numberPagesPerReport;
	private TranscriptReportDesignationOverlapPriority _designationOverlapPriority;

	public bool PrintColorKey { get => _printColorKey; set => Notifier.SetProperty(ref _printColorKey, value); }

	public TranscriptReportType ReportType { get => _reportType; set => Notifier.SetProperty(ref _reportType, value); }

	/// <summary>
	/// Gets or sets a value indicating whether the first page is filled with lines rather than
	/// starting at the first designated line.
	/// </summary>
	public bool IsFirstPageFull { get => _isFirstPageFull; set => Notifier.SetProperty(ref _isFirstPageFull, value); }

	/// <summary>
	/// Gets or sets the lightness below which highlight colors are lightened, so text stays
	/// readable.
	/// </summary>
	public float MinHighlightLightness { get => _minHighlightLightness; set => Notifier.SetProperty(ref _minHighlightLightness, value); }

	public bool HighlightTranscriptText { get => _highlightTranscriptText; set => Notifier.SetProperty(ref _highlightTranscriptText, value); }

	public bool IncludeCoverPage { get => _includeCoverPage; set => Notifier.SetProperty(ref _includeCoverPage, value); }

	public bool IncludeDateOnCover { get => _includeDateOnCover; set => Notifier.SetProperty(ref _includeDateOnCover, value); }

	public string CoverSubtitle { get => _coverSubtitle; set => Notifier.SetProperty(ref _coverSubtitle, value); }

	public bool IsSingleFileOutput { get => _isSingleFileOutput; set => Notifier.SetProperty(ref _isSingleFileOutput, value); }

	public bool NumberPagesPerReport { get => _numberPagesPerReport; set => Notifier.SetProperty(ref _numberPagesPerReport, value); }

	public TranscriptReportDesignationOverlapPriority DesignationOverlapPriority { get => _designationOverlapPriority; set => Notifier.SetProperty(ref _designationOverlapPriority, value); }

	/// <summary>
	/// The base defaults go first, so the values here win over whatever the base chose. For
	/// example, FilenameFormat, a base member, ends as IdName.
	/// </summary>
	public override void SetDefaults()
	{
		base.SetDefaults();
		ReportType = TranscriptReportType.Standard;
		PrintColorKey = false;
		IsFirstPageFull = false;
		MinHighlightLightness = 0.5f;
		HighlightTranscriptText = true;
		IncludeCoverPage = true;
		IncludeDateOnCover = false;
		CoverSubtitle = null;
		IsSingleFileOutput = false;
		NumberPagesPerReport = false;
		FilenameFormat = FilenameFormat.IdName;
		DesignationOverlapPriority = TranscriptReportDesignationOverlapPriority.Default;
	}

	/// <summary>
	/// Forwards to the typed overload on destination.TranscriptReportSettings. A null child there
	/// fails with a NullReferenceException instead of being skipped.
	/// </summary>
	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		CopyTo(destination.TranscriptReportSettings, deepCopy);
	}

	/// <summary>
	/// The base call copies the shared report-type fields first. The fields below follow in
	/// declaration order, and CoverSubtitle is copied as is, null included.
	/// </summary>
	public override void CopyTo(TranscriptReportSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.PrintColorKey = PrintColorKey;
		destination.ReportType = ReportType;
		destination.IsFirstPageFull = IsFirstPageFull;
		destination.MinHighlightLightness = MinHighlightLightness;
		destination.HighlightTranscriptText = HighlightTranscriptText;
		destination.IncludeCoverPage = IncludeCoverPage;
		destination.IncludeDateOnCover = IncludeDateOnCover;
		destination.CoverSubtitle = CoverSubtitle;
		destination.IsSingleFileOutput = IsSingleFileOutput;
		destination.NumberPagesPerReport = NumberPagesPerReport;
		destination.DesignationOverlapPriority = DesignationOverlapPriority;
	}
}
