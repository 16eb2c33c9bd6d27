using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Reporting;

/// <summary>
/// Builds report files for case records and returns their paths.
/// </summary>
public interface IReportContext
{
    Task<IReadOnlyArray<string>> CreateReports(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status);

    /// <summary>
    /// Check the records here before calling CreateReports.
    /// </summary>
    bool HasValidRecords(IReadOnlyArray<IRecord> records);

    ReportTypeSettings Settings { get; }
    IFileManager FileManager { get; }
    ITranscriptToolkit TranscriptToolkit { get; }
    IRepository Repository { get; }
    ICasePaths CasePaths { get; }
    IPaths Paths { get; }

    /// <summary>
    /// The open case, as the legacy report builders read it.
    /// </summary>
    Case Case { get; }

    /// <summary>
    /// Where the reports are made.
    /// </summary>
    string OutputFolderPath { get; }
}
