/*
 * Turns built Reports into output under outputPath with progress reporting; OutputFileExtension
 * names the file type.
 */
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.Reporting;

public interface IReportingEngine
{
    Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status);
    string OutputFileExtension { get; }
}
