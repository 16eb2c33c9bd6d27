/*
 * Extends system information with observable lists of platform displays and printers.
 */
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.Services;

public interface IMacSystemInfo : ISystemInfo
{    
    IReadOnlyObservableList<IMacDisplay> Displays { get; }

    IReadOnlyObservableList<IMacPrinter> Printers { get; }
}
