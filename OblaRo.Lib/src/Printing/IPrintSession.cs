/*
 * One print run as BeginSession returns it: printer, settings and the indexed jobs to print.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Settings;

namespace OblaRo.Printing;

public interface IPrintSession
{
    Task EditProperties();

    IPrinter Printer { get; }
    PrintSettings Settings { get; }
    IndexedList<IPrintJob> Jobs { get; }
    bool HasProperties { get; }
}
