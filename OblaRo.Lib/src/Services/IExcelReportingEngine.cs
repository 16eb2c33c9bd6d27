using OblaRo.Reporting;

namespace OblaRo.Services;

/// <summary>
/// The reporting engine that writes reports as Excel workbooks (.xlsx).
/// </summary>
public interface IExcelReportingEngine : IReportingEngine
{
}
