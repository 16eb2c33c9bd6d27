using OblaRo.IO;

namespace OblaRo.Settings;

/// <summary>
/// Options for a transcript report: page layout, highlighting of designated text, cover page,
/// color key and output layout.
/// </summary>
public class TranscriptReportSettings : ReportTypeSettings<TranscriptReportSettings>
{
	private TranscriptReportType _reportType;
	private TranscriptReportDesignationOverlapPriority _designationOverlapPriority;
	private bool _isFirstPageFull;
	private bool _highlightTranscriptText;
	private bool _printColorKey;
	private bool _includeCoverPage;
	private string _coverSubtitle;
	private bool _includeDateOnCover;
	private bool _isSingleFileOutput;
	private bool _numberPagesPerReport;

	public TranscriptReportType ReportType
	{
		get => _reportType;
		set => Notifier.SetProperty(ref _reportType, value);
	}

	/// <summary>
	/// Which designation's highlighter colors a line that several designations cover.
	/// </summary>
	public TranscriptReportDesignationOverlapPriority DesignationOverlapPriority
	{
		get => _designationOverlapPriority;
		set => Notifier.SetProperty(ref _designationOverlapPriority, value);
	}

	public bool IsFirstPageFull
	{
		get => _isFirstPageFull;
		set => Notifier.SetProperty(ref _isFirstPageFull, value);
	}

	public bool HighlightTranscriptText
	{
		get => _highlightTranscriptText;
		set => Notifier.SetProperty(ref _highlightTranscriptText, value);
	}

	public bool PrintColorKey
	{
		get => _printColorKey;
		set => Notifier.SetProperty(ref _printColorKey, value);
	}

	public bool IncludeCoverPage
	{
		get => _includeCoverPage;
		set => Notifier.SetProperty(ref _includeCoverPage, value);
	}

	public string CoverSubtitle
	{
		get => _coverSubtitle;
		set => Notifier.SetProperty(ref _coverSubtitle, value);
	}

	public bool IncludeDateOnCover
	{
		get => _includeDateOnCover;
		set => Notifier.SetProperty(ref _includeDateOnCover, value);
	}

	public bool IsSingleFileOutput
	{
		get => _isSingleFileOutput;
		set => Notifier.SetProperty(ref _isSingleFileOutput, value);
	}

	public bool NumberPagesPerReport
	{
		get => _numberPagesPerReport;
		set => Notifier.SetProperty(ref _numberPagesPerReport, value);
	}

	public override void SetDefaults()
	{
		base.SetDefaults();
		ReportType = TranscriptReportType.CondensedVertical;
		DesignationOverlapPriority = TranscriptReportDesignationOverlapPriority.Default;
		IsFirstPageFull = true;
		HighlightTranscriptText = false;
		PrintColorKey = true;
		IncludeCoverPage = true;
		CoverSubtitle = null;
		IncludeDateOnCover = false;
		IsSingleFileOutput = false;
		NumberPagesPerReport = false;
		ShowInViewer = true;
		ShowInFilesystem = false;
		FilenameFormat = FilenameFormat.IdName;
	}

	/// <summary>
	/// Given whole report settings, this writes only into their transcript slot.
	/// </summary>
	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		CopyTo(destination.TranscriptReportSettings, deepCopy);
	}

	public override void CopyTo(TranscriptReportSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.ReportType = ReportType;
		destination.DesignationOverlapPriority = DesignationOverlapPriority;
		destination.IsFirstPageFull = IsFirstPageFull;
		destination.HighlightTranscriptText = HighlightTranscriptText;
		destination.PrintColorKey = PrintColorKey;
		destination.IncludeCoverPage = IncludeCoverPage;
		destination.CoverSubtitle = CoverSubtitle;
		destination.IncludeDateOnCover = IncludeDateOnCover;
		destination.IsSingleFileOutput = IsSingleFileOutput;
		destination.NumberPagesPerReport = NumberPagesPerReport;
	}
}
