using OblaRo.Reporting;

namespace OblaRo.Services;

/// <summary>
/// The reporting engine that writes reports as Word documents (.docx).
/// </summary>
public interface IWordReportingEngine : IReportingEngine
{
}
