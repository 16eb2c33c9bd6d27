using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="ICreateReportCommand"/>.</para>
/// </summary>

public interface ICreateReportCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    ///   Gets the <see cref="ReportTypeSettings"/> used to define the report type, paper, fonts, margins, and other
    ///   settings used when generating the report.</para>
    /// </summary>

    ReportTypeSettings Settings { get; }
}
