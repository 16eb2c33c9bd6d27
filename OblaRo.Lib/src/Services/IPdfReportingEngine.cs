using OblaRo.Reporting;

namespace OblaRo.Services;

/// <summary>
/// The reporting engine that writes reports as PDF documents.
/// </summary>
public interface IPdfReportingEngine : IReportingEngine
{
}
