/*
 * Options for designation reports: report type, cover page and subtitle, date on cover, color key,
 * links, edited-line labels, page-line filtering, page numbering and single-file output. Each
 * setter raises a change through Notifier. SetDefaults applies the base defaults first and then
 * sets its own values, including ShowInViewer, ShowInFilesystem and FilenameFormat.
 * CopyTo(ReportSettings) writes into the destination's DesignationReportSettings slot by calling
 * the typed CopyTo. That overload copies the base fields first, then every field declared here.
 */
using OblaRo.IO;

namespace OblaRo.Settings;

public class DesignationReportSettings : ReportTypeSettings<DesignationReportSettings>
{
	private bool _printColorKey;
	private DesignationReportType _reportType;
	private bool _includeCoverPage;
	private string _coverSubtitle;
	private bool _includeDateOnCover;
	private bool _isSingleFileOutput;
	private bool _numberPagesPerReport;
	private bool _includeLinks;
	private bool _showEditedLineLabels;
	private bool _showOnlyPageLines;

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

	public bool PrintColorKey
	{
		get => _printColorKey;
		set => Notifier.SetProperty(ref _printColorKey, value);
	}

	public DesignationReportType ReportType
	{
		get => _reportType;
		set => Notifier.SetProperty(ref _reportType, value);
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

	public bool IncludeLinks
	{
		get => _includeLinks;
		set => Notifier.SetProperty(ref _includeLinks, value);
	}

	public bool ShowEditedLineLabels
	{
		get => _showEditedLineLabels;
		set => Notifier.SetProperty(ref _showEditedLineLabels, value);
	}

	public bool ShowOnlyPageLines
	{
		get => _showOnlyPageLines;
		set => Notifier.SetProperty(ref _showOnlyPageLines, value);
	}

	public override void SetDefaults()
	{
		// Because the base defaults run first, the assignments below win for any property that
		// both set, such as FilenameFormat.
		base.SetDefaults();
		ReportType = DesignationReportType.Standard;
		PrintColorKey = false;
		ShowInViewer = true;
		ShowInFilesystem = false;
		IncludeCoverPage = true;
		// A null subtitle is the default state.
		CoverSubtitle = null;
		IncludeDateOnCover = false;
		IsSingleFileOutput = false;
		NumberPagesPerReport = false;
		FilenameFormat = FilenameFormat.IdName;
		IncludeLinks = true;
		ShowEditedLineLabels = false;
		ShowOnlyPageLines = false;
	}

	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		// destination.DesignationReportSettings has this exact type, so the call resolves to the
		// typed overload below and does not call this method again.
		CopyTo(destination.DesignationReportSettings, deepCopy);
	}

	public override void CopyTo(DesignationReportSettings destination, bool deepCopy = false)
	{
		// The base fields are copied before this type's own fields. CoverSubtitle is copied as a
		// string reference; strings are immutable, so deepCopy needs no extra step for it.
		base.CopyTo(destination, deepCopy);
		destination.PrintColorKey = PrintColorKey;
		destination.ReportType = ReportType;
		destination.IncludeCoverPage = IncludeCoverPage;
		destination.CoverSubtitle = CoverSubtitle;
		destination.IncludeDateOnCover = IncludeDateOnCover;
		destination.IsSingleFileOutput = IsSingleFileOutput;
		destination.NumberPagesPerReport = NumberPagesPerReport;
		destination.IncludeLinks = IncludeLinks;
		destination.ShowEditedLineLabels = ShowEditedLineLabels;
		destination.ShowOnlyPageLines = ShowOnlyPageLines;
	}
}
