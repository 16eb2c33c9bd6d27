/*
 * Narrows a print session so that it exposes its printer as the platform printer type.
 */
using OblaRo.Devices;

namespace OblaRo.Services;

public interface IMacPrintSession : IPrintSession
{
    IMacPrinter Printer { get; }
}
