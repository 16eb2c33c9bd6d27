namespace OblaRo.Services;

/// <summary>
/// The PDF reporting engine of the legacy reports, which are built from their XML files.
/// </summary>
public interface ILegacyPdfReportingEngine : IPdfReportingEngine
{
}
