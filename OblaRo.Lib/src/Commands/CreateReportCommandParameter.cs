	/*
	 * A record request that also carries the report type settings.
	 */
	using OblaRo.Models;
	using OblaRo.Settings;

namespace OblaRo.Commands;

	public class CreateReportCommandParameter : RecordCommandParameter, ICreateReportCommandParameter {
		public ReportTypeSettings Settings { get; set; } = default!;
	}
