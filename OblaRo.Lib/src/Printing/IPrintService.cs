/*
 * Printing takes two steps: BeginSession returns a session for a printer and settings, and Print
 * then runs that session.
 */
using OblaRo.Devices;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Printing;

public interface IPrintService
{
    Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, string? jobNameDefault = null);
    Task Print(IPrintSession session, IExecutionStatus status);

    IPrintContext PrintContext { get; }
}
