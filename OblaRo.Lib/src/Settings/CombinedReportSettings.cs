/*
 * Holds the settings for a combined report: a list of per-type report settings in Reports, plus
 * page-numbering and single-file options whose setters notify through Notifier.
 * CopyTo(ReportSettings) sends each listed entry to the matching typed slot of a ReportSettings.
 * CopyTo(CombinedReportSettings) copies the options and replaces the destination's list.
 */
using System.Text.Json.Serialization;
using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo.Settings;

public class CombinedReportSettings : ReportTypeSettings<CombinedReportSettings>
{
	private bool _numberPagesPerReport;
	public IndexedList<ReportTypeSettings> Reports { get; } = new();

	public bool NumberPagesPerReport
	{
		get => _numberPagesPerReport;
		set => Notifier.SetProperty(ref _numberPagesPerReport, value);
	}

	private bool _isSingleFileOutput;
	public bool IsSingleFileOutput
	{
		get => _isSingleFileOutput;
		set => Notifier.SetProperty(ref _isSingleFileOutput, value);
	}

	public override void SetDefaults()
	{
		Reports.Clear();
		NumberPagesPerReport = false;
		ShowInViewer = true;
		ShowInFilesystem = false;
		FilenameFormat = FilenameFormat.IdName;
		IsSingleFileOutput = false;
	}

	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		foreach (var settings in Reports)
		{
			// Entries that are neither transcript nor designation settings match no case and are
			// skipped.
			switch (settings)
			{
				case TranscriptReportSettings:
					settings.CopyTo(destination.TranscriptReportSettings, deepCopy);
					break;

				case DesignationReportSettings:
					settings.CopyTo(destination.DesignationReportSettings, deepCopy);
					break;
			}
		}
	}

	public override void CopyTo(CombinedReportSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.NumberPagesPerReport = NumberPagesPerReport;
		destination.IsSingleFileOutput = IsSingleFileOutput;
		// The destination's list is replaced with either the source's read-only view of its
		// entries or, when deepCopy is set, a projection through SelectClonesToReadOnly.
		destination.Reports.SetItems(deepCopy
			? Reports.ReadOnly.SelectClonesToReadOnly(true)
			: Reports.ReadOnly);
	}
}
