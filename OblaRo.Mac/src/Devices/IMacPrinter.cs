/*
 * Extends the shared printer contract with the underlying System.Printing print queue.
 */
using System.Printing;

namespace OblaRo.Devices;

public interface IMacPrinter : IPrinter
{
    PrintQueue PrintQueue { get; }
}
